namespace SelmeNex.Common
{
    /// <summary>
    /// Virtual key codes, with the values of System.Windows.Forms.Keys.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Back = 8,
        Tab = 9,
        Enter = 13,
        Escape = 27,
        Space = 32,
        Delete = 46,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LWin = 91,
        RWin = 92,
        F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}
