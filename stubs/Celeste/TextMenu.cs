/*
 * Stand-in for Celeste's menu items, as the mod-options menu uses them: the menu and submenus hold
 * items, and confirming an on/off option flips it and hands the new value to its Change action.
 */
using System;
using System.Collections.Generic;
using Monocle;

namespace Celeste
{
    public class TextMenu
    {
        public List<Item> Items { get; } = new();

        public TextMenu Add(Item item)
        {
            Items.Add(item);
            return this;
        }

        public abstract class Item
        {
            public bool Disabled;

            public virtual void ConfirmPressed()
            {
            }
        }

        public class Option<T> : Item
        {
            public string Label;
            public int Index;
            public int PreviousIndex;
            public int lastDir;
            public Wiggler ValueWiggler = new();
            public List<T> Values = new();
            private Action<T> onValueChange;

            public Option(string label)
            {
                Label = label;
            }

            public Option<T> Change(Action<T> action)
            {
                onValueChange = action;
                return this;
            }

            /// <summary>
            /// The menu lets no disabled item be confirmed.
            /// </summary>
            public override void ConfirmPressed()
            {
                if (Disabled || Values.Count != 2)
                    return;
                PreviousIndex = Index;
                Index = 1 - Index;
                lastDir = Index == 1 ? 1 : -1;
                ValueWiggler.Start();
                onValueChange?.Invoke(Values[Index]);
            }
        }

        public class OnOff : Option<bool>
        {
            public OnOff(string label, bool on) : base(label)
            {
                Values.AddRange(new[] { false, true });
                Index = on ? 1 : 0;
            }
        }
    }

    public class TextMenuExt
    {
        public class SubMenu : TextMenu.Item
        {
            public List<TextMenu.Item> Items { get; } = new();

            public SubMenu(string label, bool enterOnSelect)
            {
            }

            public SubMenu Add(TextMenu.Item item)
            {
                Items.Add(item);
                return this;
            }
        }
    }
}
