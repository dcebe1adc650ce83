/*
 * HRESULT for a general failure, written as unchecked so the value fits a signed int.
 */
namespace Common.Util
{
    public static class ConstantsForNativeMethods
    {
        public const int E_FAIL = unchecked((int)0x80004005);
    }
}
