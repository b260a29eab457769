/*
 * Lists the three language options for this mod's text: Auto, English and Korean.
 */
namespace ELNEVEX.MilitaryTruck
{
    // Language choice for this mod's own strings.
    internal enum TextLanguage
    {
        Auto = 0,
        English = 1,
        Korean = 2
    }
}
