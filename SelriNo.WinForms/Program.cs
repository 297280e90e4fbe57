/*
 * Starts the app: sets up WinForms and libvlc, loads the saved data, applies its language, then
 * runs the main form until it closes.
 */
using SelriNo.Core;
using SelriNo.Infrastructure;

namespace SelriNo.WinForms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        LibVLCSharp.Shared.Core.Initialize();
        var store = new AppStore();
        var data = store.Load();
        AppText.SetLanguage(data.Settings.LanguageCode);
        Application.Run(new MainForm(store, data));
    }
}
