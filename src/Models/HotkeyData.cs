/*
 * Holds one hotkey's settings: an id, which of Ctrl, Shift and Alt it needs, a key character and a
 * description.
 */
namespace GI_Subtitles.Models
{
    public class HotkeyData
    {
        public int Id { get; set; }
        public bool IsCtrl { get; set; }
        public bool IsShift { get; set; }
        public bool IsAlt { get; set; }
        public char SelectedKey { get; set; }
        public string Description { get; set; }
    }
}
