using System.Runtime.InteropServices;

namespace WpfAppRunner;

public static class InteropHelper
{
	[DllImport("dwmapi.dll")]
	public extern static void DwmSetWindowAttribute(nint hwnd, int attr, ref bool attrValue, int attrSize);
}

public static class InteropHelperConsts
{
	// The DWM window attribute that gives a window a dark title bar and border.
	public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
}
