/*
 * RewardsActivity collects each minute's evidence of play into an ActivityWindow. Calls from the
 * patches add to it, and Tick adds position, camera and mouse data. Once per real-time minute,
 * Tick asks the window whether enough criteria passed, resets it and sends the result through
 * RewardsRpc. The window and the reporting schedule are shared static state. They are cleared
 * whenever the player is missing, dead or disconnected, so evidence never carries across such a
 * gap. MinuteGate limits accepted minute reports by time and by how long a position stays put.
 * PresenceState schedules random presence checks, each tied to a token and a reply deadline.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewards
{
    /// <summary>The counted kinds of action; a minute needs two different ones for its variety criterion.</summary>
    internal enum ActivityKind { Move, Jump, Attack, Block, Build, Pickup, Interact, Inventory, Chat, Eat, Craft, Sail, Steer }

    /// <summary>A position without Unity types, so MinuteGate stays testable on its own.</summary>
    internal struct Vector3Like
    {
        internal double X, Y, Z;
    }

    internal static class RewardsActivity
    {
        static readonly ActivityWindow Window = new ActivityWindow();
        /// <summary>
        /// A value of -1 means no report is scheduled. The first ready Tick then sets the next
        /// report 60 seconds ahead.
        /// </summary>
        static float _nextReport = -1f;
        const float ReportInterval = 60f;

        static bool LocalReady => Player.m_localPlayer != null &&
                                  !Player.m_localPlayer.IsDead() &&
                                  RewardsClient.Connected;

        internal static void Action(ActivityKind kind)
        {
            if (!LocalReady) return;
            Window.AddAction(kind);
            Window.MarkInput(Time.realtimeSinceStartupAsDouble);
        }

        internal static void Target(UnityEngine.Object target)
        {
            // Instance ids tell objects apart, so hitting the same tree twice adds one target, not
            // two.
            if (!LocalReady || !target) return;
            Window.AddTarget(target.GetInstanceID());
        }

        internal static bool FromLocal(HitData hit)
        {
            // This does not check readiness, because Target rechecks it before anything is
            // recorded.
            return Player.m_localPlayer != null && hit != null &&
                   hit.m_attacker == Player.m_localPlayer.GetZDOID();
        }

        static Vector3 _lastPosition;
        static bool _hasPosition;
        static Quaternion _lastRotation;
        static bool _hasRotation;

        internal static void Tick()
        {
            if (!LocalReady)
            {
                // Clearing the saved position here stops the gap in position, such as a jump after
                // a respawn, from being counted as movement when readiness returns.
                _hasPosition = _hasRotation = false;
                _nextReport = -1f;
                Window.Reset();
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            // Mouse movement keeps the idle timer fresh but adds no action kind.
            if (ZInput.GetMouseDelta().sqrMagnitude > 0f) Window.MarkInput(now);

            Player player = Player.m_localPlayer;
            Vector3 position = player.transform.position;
            if (_hasPosition)
            {
                float meters = Vector3.Distance(position, _lastPosition);
                // A step of 20 m or more between ticks is dropped completely, as a position jump
                // rather than movement.
                if (meters < 20f)
                {
                    Window.AddMove(meters);
                    bool onShip = player.IsAttachedToShip() ||
                                  player.GetStandingOnShip() != null;
                    // While on a ship, distance still adds to the moved total. It adds no Move
                    // action and does not refresh the idle timer, so riding alone never looks like
                    // input.
                    if (meters > 0.01f && !onShip)
                    {
                        Window.AddAction(ActivityKind.Move);
                        Window.MarkInput(now);
                    }
                }
            }
            _lastPosition = position;
            _hasPosition = true;

            GameCamera camera = GameCamera.instance;
            if (camera)
            {
                Quaternion rotation = camera.transform.rotation;
                if (_hasRotation)
                    Window.AddCameraTurn(Quaternion.Angle(rotation, _lastRotation));
                _lastRotation = rotation;
                _hasRotation = true;
            }

            float realtime = Time.realtimeSinceStartup;
            if (_nextReport < 0f) _nextReport = realtime + ReportInterval;
            if (realtime < _nextReport) return;
            // The next report is timed from this tick, not from the missed deadline, so a late
            // tick moves the whole schedule later.
            _nextReport = realtime + ReportInterval;

            // The idle limit is given in seconds. For example, IdleMinutes 2 becomes 120 s.
            bool active = Window.IsValid(RewardsPlugin.CE_ActivityMinCriteria.Value,
                now, RewardsPlugin.CE_IdleMinutes.Value * 60d) &&
                          !RewardsClient.TimeLocked;
            // The window is reset every minute, whatever the result. The last-input time survives
            // the reset, so idleness can span several reports.
            Window.Reset();
            RewardsRpc.ToServer(RewardsRpc.Minute, active);
        }
    }

    /// <summary>
    /// The gate is checked on each minute report. It rejects reports closer than 55 s apart, and
    /// reports made while the position has stayed within 2 m for stillMinutes or longer.
    /// </summary>
    internal sealed class MinuteGate
    {
        const double MinInterval = 55d;
        const double StillRadius = 2d;

        double _lastAccepted = double.NegativeInfinity;
        double _anchorSince;
        Vector3Like _anchor;
        bool _hasAnchor;

        internal bool Accept(double now, Vector3Like position, int stillMinutes)
        {
            // Drift under 2 m keeps the old anchor time, so small shuffling does not reset
            // stillness. The anchor is updated even for calls that are later rejected.
            if (!_hasAnchor || Distance(_anchor, position) >= StillRadius)
            {
                _anchor = position;
                _anchorSince = now;
                _hasAnchor = true;
            }
            if (now - _lastAccepted < MinInterval) return false;
            // For example, with stillMinutes 10 and the anchor set at t=0, a call at t=600 is
            // rejected. With stillMinutes 0 or less, every call is rejected.
            if (now - _anchorSince >= stillMinutes * 60d) return false;
            _lastAccepted = now;
            return true;
        }

        static double Distance(Vector3Like a, Vector3Like b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    sealed class PresenceState
    {
        internal double NextAt { get; private set; }
        internal long? Token { get; private set; }
        internal double Deadline { get; private set; }
        readonly System.Random _random;
        long _nextToken;

        internal PresenceState(System.Random random)
        {
            _random = random;
            // The counter starts at a random value, so tokens do not begin from a fixed number.
            _nextToken = random.Next(1, int.MaxValue);
        }

        internal void Start(double now, int minMinutes, int maxMinutes)
        {
            Token = null;
            Deadline = 0;
            // Swapped bounds are put in order and clamped to at least 1 minute. For example, min
            // 10 and max 5 become 5 and 10, so NextAt falls 300 to 600 s from now.
            int mn = Math.Max(1, Math.Min(minMinutes, maxMinutes));
            int mx = Math.Max(1, Math.Max(minMinutes, maxMinutes));
            NextAt = now + (mn + _random.NextDouble() * (mx - mn)) * 60d;
        }

        internal long? Due(double now, int responseMinutes)
        {
            // Only one token is outstanding at a time. No new token is issued until an Ack clears
            // it.
            if (Token.HasValue || now < NextAt) return null;
            Token = ++_nextToken;
            Deadline = now + Math.Max(1, responseMinutes) * 60d;
            return Token;
        }

        internal bool Ack(long token, double now, int minMinutes, int maxMinutes)
        {
            // A wrong or stale token changes nothing. The matching token is accepted even after
            // its deadline, and it schedules the next check.
            if (!Token.HasValue || Token.Value != token) return false;
            Start(now, minMinutes, maxMinutes);
            return true;
        }

        /// <summary>
        /// Minutes stop counting only while a token is pending and its deadline has passed.
        /// </summary>
        internal bool Counts(double now) => !Token.HasValue || now <= Deadline;
    }

    sealed class ActivityWindow
    {
        const float MinMove = 8f;
        const float MinTurn = 90f;

        readonly HashSet<ActivityKind> _kinds = new HashSet<ActivityKind>();
        readonly HashSet<int> _targets = new HashSet<int>();
        float _moved;
        float _turned;
        /// <summary>
        /// Reset leaves this value alone, so the idle check spans window resets.
        /// </summary>
        double _lastInput = double.NegativeInfinity;

        internal void AddMove(float meters) => _moved += meters;

        internal void AddCameraTurn(float degrees) => _turned += degrees;

        internal void AddAction(ActivityKind kind) => _kinds.Add(kind);

        internal void AddTarget(int instanceId) => _targets.Add(instanceId);

        internal void MarkInput(double time) => _lastInput = time;

        internal bool IsValid(int minCriteria, double now, double idleSeconds)
        {
            // For example, with idleSeconds 120, a last input at 100 and now at 220, 120 ≥ 120, so
            // the window is invalid.
            if (now - _lastInput >= idleSeconds) return false;

            // Each of the four criteria adds one to the count. A minCriteria of 0 or less passes
            // whenever the player is not idle, and a value over 4 never passes.
            int passed = 0;
            if (_moved >= MinMove) passed++;
            if (_turned >= MinTurn) passed++;
            if (_kinds.Count >= 2) passed++;
            if (_targets.Count >= 2) passed++;
            return passed >= minCriteria;
        }

        internal void Reset()
        {
            _kinds.Clear();
            _targets.Clear();
            _moved = 0f;
            _turned = 0f;
        }
    }

    internal static class RewardsBiomeLock
    {
        internal static bool Has(string key) => BiomeLockAPI.API.HasProgressionKey(key);
    }
}
