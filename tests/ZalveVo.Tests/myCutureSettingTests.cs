/*
 * Checks myCutureSetting through its public calls only: labels turn back into their keys under
 * every layout, switching layout changes labels, unmatched text gives Key.Unknown, and the
 * detected layout follows the culture of the current thread.
 */
using System;
using System.Globalization;
using lormeRa;
using SharpDX.DirectInput;
using Xunit;

namespace ZalveVo.Tests
{
    public class myCutureSettingTests
    {
        // Apply stores GetDIKCode(label) and Load shows GetCurrentCultureKeyStr(key): every scan
        // code of s_DIKtoNUIK must survive the round trip under each layout.
        [Fact]
        public void EveryKeyComesBackFromItsLabelUnderEachLayout()
        {
            myCutureSetting setting = new myCutureSetting();
            foreach (myCultureEnum culture in Enum.GetValues(typeof(myCultureEnum)))
            {
                setting.SetCulture(culture);
                // GetDIKCode returns the first of its 256 scan codes whose label matches, so a
                // round trip only holds while no two codes share a label; a code with no enum name
                // is labelled with its number by ToString.
                for (int i = 0; i <= 0xED; i++)
                {
                    Assert.Equal((Key)i, setting.GetDIKCode(setting.GetCurrentCultureKeyStr((Key)i)));
                }
            }
        }

        [Fact]
        public void SwitchingLayoutRelabelsKeys()
        {
            myCutureSetting setting = new myCutureSetting();
            Assert.Equal("Q", setting.GetCurrentCultureKeyStr(Key.Q));

            setting.SetCulture(myCultureEnum.Fre);
            Assert.Equal("A", setting.GetCurrentCultureKeyStr(Key.Q));
            Assert.Equal(Key.Q, setting.GetDIKCode("A"));
        }

        [Fact]
        public void TextNoKeyCarriesGivesUnknown()
        {
            // None of the 256 codes carries this label, so the loop runs out and gives
            // Key.Unknown.
            Assert.Equal(Key.Unknown, new myCutureSetting().GetDIKCode("(Disabled)"));
        }

        /// <summary>
        /// "ja" has no case in DetectCultureEnum, so ja-JP falls to the default, Eng.
        /// </summary>
        [Theory]
        [InlineData("fr-FR", myCultureEnum.Fre)]
        [InlineData("pt-BR", myCultureEnum.Brp)]
        [InlineData("ja-JP", myCultureEnum.Eng)]
        public void DetectCultureEnumFollowsUserCulture(string name, myCultureEnum expected)
        {
            // CurrentCulture belongs to the test thread; it is put back in finally so later tests
            // on that thread do not run under the changed culture.
            CultureInfo saved = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo(name);
                Assert.Equal(expected, new myCutureSetting().DetectCultureEnum());
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }
    }
}
