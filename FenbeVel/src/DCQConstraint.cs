using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.ApplicationServices;

namespace FenbeVel
{
    /// <summary>
    /// Các thư mục của add-in (…\Addins\2027\FenbeVel): DLL, settings, ảnh, family, trợ giúp.
    /// Mọi đường dẫn suy ra từ thư mục chứa DLL, nên Instance dùng được cả trước khi ribbon gọi Init
    /// (license và logger đọc nó sớm hơn).
    /// </summary>
    public class DCQConstraint
    {
        private static DCQConstraint _instance;

        public static DCQConstraint Instance => _instance ??= new DCQConstraint();

        /// <summary>Gọi khi dựng ribbon; trả về Instance.</summary>
        public static DCQConstraint Init(ControlledApplication application)
        {
            _instance = new DCQConstraint();
            return _instance;
        }

        public DCQConstraint()
        {
            DllFolder = Path.GetDirectoryName(typeof(DCQConstraint).Assembly.Location) ?? AppContext.BaseDirectory;
        }

        public string DllFolder { get; }

        /// <summary>Logs\ và ToolSettings\ nằm ngay trong thư mục add-in.</summary>
        public string SettingFolder => DllFolder;

        private string ResourceFolder => Path.Combine(DllFolder, "Contents", "Resources");

        public string ImageFolder => Path.Combine(ResourceFolder, "Image");

        public string FamilyFolder => Path.Combine(ResourceFolder, "Family");

        /// <summary>File trợ giúp CHM của nút Purge View.</summary>
        public string HelperPath => Path.Combine(ResourceFolder, "Help", "FenbeVel.chm");

        /// <summary>Icon cửa sổ; null nếu thiếu file ảnh.</summary>
        public ImageSource IconWindow
        {
            get
            {
                string path = Path.Combine(ImageFolder, "FenbeVel32x32.png");
                return File.Exists(path) ? new BitmapImage(new Uri(path, UriKind.Absolute)) : null;
            }
        }
    }
}
