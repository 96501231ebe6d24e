using System.Collections.Generic;
using System.Globalization;
using SharpDX.DirectInput;

namespace lormeRa
{
    /// <summary>
    /// Keyboard layouts, in the order of myCultureList in MainWindow.
    /// </summary>
    public enum myCultureEnum
    {
          Eng
        , Fre
        , Ita
        , Ger
        , Spa
        , Rus
        , Brp
        , Pol
    };

    /// <summary>
    /// Labels of the keys under the chosen keyboard layout: the character that layout prints on
    /// the key (unshifted), else the key's name. Labels are unique within each layout, so a label
    /// turns back into its key.
    /// </summary>
    public class myCutureSetting
    {
        private myCultureEnum culture = myCultureEnum.Eng;

        /// <summary>
        /// US layout, the base of every layout. Keys not listed show their name.
        /// </summary>
        private static Dictionary<Key, string> s_usKeyStr = new Dictionary<Key, string>
        {
              { Key.D1, "1" }, { Key.D2, "2" }, { Key.D3, "3" }, { Key.D4, "4" }, { Key.D5, "5" }
            , { Key.D6, "6" }, { Key.D7, "7" }, { Key.D8, "8" }, { Key.D9, "9" }, { Key.D0, "0" }
            , { Key.Minus, "-" }, { Key.Equals, "=" }, { Key.LeftBracket, "[" }, { Key.RightBracket, "]" }
            , { Key.Semicolon, ";" }, { Key.Apostrophe, "'" }, { Key.Backslash, "\\" }
            , { Key.Comma, "," }, { Key.Period, "." }, { Key.Slash, "/" }
        };

        /// <summary>
        /// Indexed by myCultureEnum: the keys each layout labels otherwise than the US one.
        /// </summary>
        private static Dictionary<Key, string>[] s_cultureKeyStr =
        {
              new Dictionary<Key, string>()   // Eng
            , new Dictionary<Key, string>     // Fre (AZERTY)
            {
                  { Key.D1, "&" }, { Key.D2, "é" }, { Key.D3, "\"" }, { Key.D4, "'" }, { Key.D5, "(" }
                , { Key.D6, "-" }, { Key.D7, "è" }, { Key.D8, "_" }, { Key.D9, "ç" }, { Key.D0, "à" }
                , { Key.Minus, ")" }, { Key.LeftBracket, "^" }, { Key.RightBracket, "$" }
                , { Key.Semicolon, "M" }, { Key.Apostrophe, "ù" }, { Key.Backslash, "*" }
                , { Key.Comma, ";" }, { Key.Period, ":" }, { Key.Slash, "!" }
                , { Key.A, "Q" }, { Key.Q, "A" }, { Key.W, "Z" }, { Key.Z, "W" }, { Key.M, "," }
            }
            , new Dictionary<Key, string>     // Ita
            {
                  { Key.Minus, "'" }, { Key.Equals, "ì" }, { Key.LeftBracket, "è" }, { Key.RightBracket, "+" }
                , { Key.Semicolon, "ò" }, { Key.Apostrophe, "à" }, { Key.Backslash, "ù" }, { Key.Slash, "-" }
            }
            , new Dictionary<Key, string>     // Ger (QWERTZ)
            {
                  { Key.Y, "Z" }, { Key.Z, "Y" }
                , { Key.Minus, "ß" }, { Key.Equals, "´" }, { Key.LeftBracket, "Ü" }, { Key.RightBracket, "+" }
                , { Key.Semicolon, "Ö" }, { Key.Apostrophe, "Ä" }, { Key.Backslash, "#" }, { Key.Slash, "-" }
            }
            , new Dictionary<Key, string>     // Spa
            {
                  { Key.Minus, "'" }, { Key.Equals, "¡" }, { Key.LeftBracket, "`" }, { Key.RightBracket, "+" }
                , { Key.Semicolon, "Ñ" }, { Key.Apostrophe, "´" }, { Key.Backslash, "ç" }, { Key.Slash, "-" }
            }
            , new Dictionary<Key, string>     // Rus (ЙЦУКЕН)
            {
                  { Key.Q, "Й" }, { Key.W, "Ц" }, { Key.E, "У" }, { Key.R, "К" }, { Key.T, "Е" }, { Key.Y, "Н" }
                , { Key.U, "Г" }, { Key.I, "Ш" }, { Key.O, "Щ" }, { Key.P, "З" }
                , { Key.LeftBracket, "Х" }, { Key.RightBracket, "Ъ" }
                , { Key.A, "Ф" }, { Key.S, "Ы" }, { Key.D, "В" }, { Key.F, "А" }, { Key.G, "П" }, { Key.H, "Р" }
                , { Key.J, "О" }, { Key.K, "Л" }, { Key.L, "Д" }, { Key.Semicolon, "Ж" }, { Key.Apostrophe, "Э" }
                , { Key.Z, "Я" }, { Key.X, "Ч" }, { Key.C, "С" }, { Key.V, "М" }, { Key.B, "И" }, { Key.N, "Т" }
                , { Key.M, "Ь" }, { Key.Comma, "Б" }, { Key.Period, "Ю" }, { Key.Slash, "." }
            }
            , new Dictionary<Key, string>     // Brp (ABNT2)
            {
                  { Key.LeftBracket, "´" }, { Key.RightBracket, "[" }, { Key.Semicolon, "Ç" }
                , { Key.Apostrophe, "~" }, { Key.Backslash, "]" }, { Key.Slash, ";" }
            }
            , new Dictionary<Key, string>()   // Pol (Polish programmers')
        };

        /// <summary>
        /// The layout of the culture the user runs under. Languages not in the list give Eng.
        /// </summary>
        public myCultureEnum DetectCultureEnum()
        {
            switch (CultureInfo.CurrentCulture.TwoLetterISOLanguageName)
            {
                case "fr": return myCultureEnum.Fre;
                case "it": return myCultureEnum.Ita;
                case "de": return myCultureEnum.Ger;
                case "es": return myCultureEnum.Spa;
                case "ru": return myCultureEnum.Rus;
                case "pt": return myCultureEnum.Brp;
                case "pl": return myCultureEnum.Pol;
                default:   return myCultureEnum.Eng;
            }
        }

        public void SetCulture(myCultureEnum in_culture)
        {
            culture = in_culture;
        }

        public string GetCurrentCultureKeyStr(Key key)
        {
            string result;
            if (s_cultureKeyStr[(int)culture].TryGetValue(key, out result) || s_usKeyStr.TryGetValue(key, out result))
            {
                return result;
            }
            return key.ToString();
        }

        /// <summary>
        /// Reverse of GetCurrentCultureKeyStr over every DirectInput scan code. A text no key
        /// carries, such as DISABLED, gives Key.Unknown.
        /// </summary>
        public Key GetDIKCode(string keyStr)
        {
            for (int i = 0; i < 256; i++)
            {
                if (GetCurrentCultureKeyStr((Key)i) == keyStr)
                {
                    return (Key)i;
                }
            }
            return Key.Unknown;
        }
    }
}
