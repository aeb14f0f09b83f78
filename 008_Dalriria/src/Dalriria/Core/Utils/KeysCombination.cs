/*
 * Holds a modifier-flags and key pair for a keyboard shortcut, built either directly or by parsing
 * key-name tokens.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Dalriria.Core.Utils
{
    public class KeysCombination
    {
        public KeysCombination()
        {
        }

        public KeysCombination(ModKeys modifier, Keys key)
        {
            _modifier = modifier;
            _key = key;
        }

        public KeysCombination(string[] keys)
        {
            foreach (var key in keys)
            {
                // Modifier names match case-sensitively and are OR-ed together. Any other token
                // sets the key, so the last parsable one wins and unparsable ones are ignored; for
                // example ["Ctrl","Shift","4"] gives Control|Shift and D4.
                if (key == "Ctrl")
                    _modifier |= ModKeys.Control;
                else if (key == "Alt")
                    _modifier |= ModKeys.Alt;
                else if (key == "Shift")
                    _modifier |= ModKeys.Shift;
                else if (key == "Win")
                    _modifier |= ModKeys.Win;
                else
                {
                    if (dNumbers.Contains(key))
                    {
                        // Digits need the D prefix because Enum.TryParse reads a bare "4" as the
                        // numeric value 4, not as the digit key.
                        if (System.Enum.TryParse("D" + key, out Keys parsed) == true)
                            _key = parsed;
                    }
                    else if (System.Enum.TryParse(key, true, out Keys parsed) == true)
                        _key = parsed;
                }
            }
        }

        private ModKeys _modifier;

        public ModKeys Modifier
        {
            get { return _modifier; }
            set { _modifier = value; }
        }

        private Keys _key;

        public Keys Key
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this list is ready when the
        /// string[] constructor reads it.
        /// </summary>
        private List<string> dNumbers = new List<string>
            {"1","2","3","4","5","6","7","8","9","0"};
    }
}
