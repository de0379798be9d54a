/*
 * Holds one assistant page's widget, position index, title, Gtk page type and completion flag,
 * with no behaviour of its own.
 */
using System;
using Gtk;

namespace WELVAVIA.Linux
{
    public class AssistantPageInfo
    {
        public AssistantPageInfo()
        {
        }

        public Widget Widget { get; set; }
        public int Index { get; set; }
        public string Title { get; set; }
        public AssistantPageType PageType { get; set; }
        public bool Complete { get; set; }
    }
}
