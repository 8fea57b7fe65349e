using System.Drawing;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>The program's icon, embedded in the program (the art is a blank placeholder).</summary>
    public static class AppIcon
    {
        private static Icon _icon;

        public static Icon Get()
        {
            if (_icon == null)
                using (var s = typeof(AppIcon).Assembly.GetManifestResourceStream("PvsRamHealthCheck.App.AppIcon.ico"))
                    _icon = new Icon(s);
            return _icon;
        }
    }
}
