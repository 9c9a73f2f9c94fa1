using MibeRex;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DralaVia.Dialogs
{
    /// <summary>
    /// AboutDialog.xaml 的互動邏輯
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog(string strTitle, string strIcon, string strProductName = "")
        {
            InitializeComponent();

            Title = strTitle;
            // An empty strProductName falls back to the entry assembly's name; any other value is
            // shown after the fixed prefix.
            Text_Production.Text = string.Format("DALTANIA {0}", strProductName == "" ? Assembly.GetEntryAssembly().GetName().Name : strProductName);
            // The version label comes from the "str_about_version" application resource, and the
            // number is the entry assembly's version.
            Text_Version.Text = string.Format("({0} {1})", Application.Current.TryFindResource("str_about_version"), Assembly.GetEntryAssembly().GetName().Version.ToString());

            // 帶入著作權描述
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            Text_Copyright.Text = fileVersionInfo.LegalCopyright;

            // Icon
            Icon_App.Source = new BitmapImage(new Uri(strIcon, UriKind.Relative));
        }


        /// <summary>
        /// The native window handle exists only once the source is initialized, so the icon removal
        /// runs here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Remove Icon from Window
            WindowHelper.Remove_Icon(new WindowInteropHelper(this).Handle);
        }
    }
}
