using System.Runtime.InteropServices;

namespace WpfAppRunner;

public static class InteropHelper
{
	[DllImport("dwmapi.dll")]
	public extern static void DwmSetWindowAttribute(nint hwnd, int attr, ref bool attrValue, int attrSize);
}
