/*
 * Abstract client base that loads a Settings asset from Resources at construction and exposes
 * Win32 window functions and a window handle to subclasses, which must implement SetClientSecret.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;

namespace NetCheckout
{
    public abstract class BaseClient
    {
        protected Settings settings;
        [DllImport("user32.dll")]
        protected static extern uint GetActiveWindow();
        [DllImport("user32.dll")]
        protected static extern bool SetForegroundWindow(IntPtr hWnd);
        protected IntPtr windowHandle = IntPtr.Zero;
        public BaseClient()
        {
            settings = Resources.Load<Settings>("Config/Settings");
        }

        public abstract void SetClientSecret(string secret);
    }
}
