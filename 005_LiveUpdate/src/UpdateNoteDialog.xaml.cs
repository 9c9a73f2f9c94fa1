/*
 * A dialog that shows an available update and asks whether to download it. The app name and
 * version fill a localized description, and the release notes appear in a text box. OK is titled
 * "str_download_now" and Cancel "str_later".
 */
using EvviVio.Controls;
using EvviVio.MVVM.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Utility;

namespace LiveUpdate
{
    /// <summary>
    /// UpdateNoteDialog.xaml 的互動邏輯
    /// </summary>
    public partial class UpdateNoteDialog : BaseDialog
    {
        public UpdateNoteDialog(string Name, string Ver, string Note)
        {
            InitializeComponent();

            ViewModelButtons.Build_Button_List(ButtonOptions.OK | ButtonOptions.Cancel);
            ViewModelButtons.Set_Button_Title(ButtonOptions.OK, "str_download_now");
            ViewModelButtons.Set_Button_Title(ButtonOptions.Cancel, "str_later");

            // Name and Ver fill the localized format string's first and second placeholders.
            TXT_Desc.Text = string.Format(LanguageControl.Get_String("str_new_update_desc"), Name, Ver);
            TXTBox_Note.Text = Note;
        }
    }
}
