using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>A pointer target: a background that has no button component to carry the hover callbacks.</summary>
namespace Rewards
{
    internal sealed class RewardsPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// No-op defaults mean the handlers never need a null check. Assigning null to one would
        /// make its event throw.
        /// </summary>
        internal Action Enter = () => { }, Exit = () => { }, Click = () => { };

        public void OnPointerEnter(PointerEventData data) { Enter(); }
        public void OnPointerExit(PointerEventData data)  { Exit(); }
        public void OnPointerClick(PointerEventData data)
        {
            // Only the left button clicks. Exit runs first so hover styling is undone before the
            // click's action.
            if (data.button != PointerEventData.InputButton.Left) return;
            Exit(); Click();
        }

        /// <summary>
        /// A target that is disabled under the pointer gets no exit event, so Exit runs here.
        /// Handlers must tolerate Exit running twice.
        /// </summary>
        void OnDisable() { Exit(); }
    }
}
