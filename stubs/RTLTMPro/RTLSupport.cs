// Stand-in for RTLTMPro: no Arabic letter shaping; FixRTL writes the input in visual (reversed) order,
// as the library does, so the caller's Reverse gives the text back unchanged.
namespace RTLTMPro
{
    public static class RTLSupport
    {
        public static void FixRTL(string input, FastStringBuilder output, bool farsi = true, bool fixTextTags = true, bool preserveNumbers = false)
        {
            output.SetValue(input ?? "");
            output.Reverse();
        }
    }
}
