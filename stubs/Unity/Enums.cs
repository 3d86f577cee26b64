// Stand-in for Unity's UnityEngine.KeyCode and CursorLockMode enums (Unity's values).
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightControl = 305, LeftControl = 306, Mouse0 = 323,
    }
    public enum CursorLockMode { None, Locked, Confined }
}
