namespace CoreLib
{
    using Jint.Native;

    internal sealed class PaneOptions
    {
        internal static bool HideDevice(JsValue left, JsValue right)
        {
            // Reports whether two Jint JsValue operands differ under JsValue's inequality
            // operator.
            return left != right;
        }
    }
}
