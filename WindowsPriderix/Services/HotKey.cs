/*
 * Represents a global key combination as KeyModifiers flags plus a Windows Forms key, built
 * directly or converted from WPF ModifierKeys and Key. ToString renders it as text joined with
 * '+', using Order and Description attributes on the enum fields to choose the order and wording.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;

namespace WindowsPriderix.Services
{
    public class HotKey
    {
        public string Name { get; private set; }
        public KeyModifiers Modifiers { get; private set; }
        public Keys Key { get; private set; }

        /// <summary>
        /// A combination needs at least one modifier and a key.
        /// </summary>
        public bool IsValid
        {
            get { return Modifiers != KeyModifiers.None && Key != Keys.None; }
        }

        protected HotKey(string name, KeyModifiers modifiers, Keys key) {
            Name = name;
            Modifiers = modifiers;
            Key = key;
        }

        /// <summary>
        /// Converts the WPF values before chaining to the Windows Forms constructor.
        /// </summary>
        protected HotKey(string name, ModifierKeys modifiers, Key key) : this(name, Convert(modifiers), Convert(key)) {
        }

        public override string ToString()
        {
            return EnumsToString(Modifiers, Key);
        }

        private static string EnumsToString(params Enum[] enumValues)
        {
            var values = enumValues.Select(v => EnumToString(v)).ToArray();
            return string.Join("+", values);
        }

        /// <summary>
        /// A flags value's ToString yields names such as "Alt, Shift". Each name is parsed back and
        /// sorted by OrderAttribute, where a field without one counts as -1 and sorts first. Each
        /// name is then replaced by its DescriptionAttribute text if it has one. With no
        /// attributes, "Control, Shift" becomes "Control+Shift".
        /// </summary>
        private static string EnumToString(Enum enumValue)
        {
            Type enumType = enumValue.GetType();
            var values = Enum.GetValues(enumType);
            var members = enumValue.ToString().Split(new[] {", "}, StringSplitOptions.None)
                .Select(v => Enum.Parse(enumType, v))
                .OrderBy(v => {
                    var attr = enumType.GetField(v.ToString()).GetCustomAttributes(typeof (OrderAttribute), false).Cast<OrderAttribute>().FirstOrDefault();
                    if (attr != null)
                    {
                        return attr.Order;
                    }

                    return -1;
                })
                .Select(v => {
                    var attr = enumType.GetField(v.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().FirstOrDefault();
                    if(attr != null)
                    {
                        return attr.Description;
                    }
                    return v.ToString();
                })
                .ToArray();
            return string.Join("+", members);
        }

        /// <summary>
        /// Each of the four WPF modifier bits maps to the matching KeyModifiers flag. No bits set
        /// gives None.
        /// </summary>
        private static KeyModifiers Convert(ModifierKeys modifiers) {
            var result = KeyModifiers.None;

            if( (modifiers & ModifierKeys.Alt) != 0 ) {
               result |= KeyModifiers.Alt;
            }

            if( (modifiers & ModifierKeys.Control) != 0 ) {
                result |= KeyModifiers.Control;
            }

            if( (modifiers & ModifierKeys.Shift) != 0 ) {
                result |= KeyModifiers.Shift;
            }

            if( (modifiers & ModifierKeys.Windows) != 0 ) {
                result |= KeyModifiers.Win;
            }

            return result;
        }

        /// <summary>
        /// Goes through the Win32 virtual-key code, since Keys values are virtual-key codes.
        /// </summary>
        private static Keys Convert(Key key) {
            var keyInt = KeyInterop.VirtualKeyFromKey(key);
            return (Keys) Enum.ToObject(typeof (Keys), keyInt);
        }
    }
}
