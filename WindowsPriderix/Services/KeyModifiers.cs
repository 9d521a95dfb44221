using System;

namespace WindowsPriderix.Services
{
    /// <summary>
    /// Hot key modifiers with RegisterHotKey's values; Order sets how HotKey prints them.
    /// </summary>
    [Flags]
    public enum KeyModifiers
    {
        [Order(0)] None = 0,
        [Order(2)] Alt = 1,
        [Order(1)] Control = 2,
        [Order(3)] Shift = 4,
        [Order(4)] Win = 8
    }
}
