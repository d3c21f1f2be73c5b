using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.ApplicationServices;
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Cung cấp phương thức hỗ trợ tạo button
    /// </summary>
    public class AQRibbonUtils
    {
        DCQConstraint dcqConstraint;
        string imageFolder;
        string dllFolder;

        /// <summary>
        /// Constructor để tạo object
        /// </summary>
        /// <param name="controlledApplication"></param>
        public AQRibbonUtils(ControlledApplication controlledApplication)
        {
            dcqConstraint = DCQConstraint.Instance;
            imageFolder = dcqConstraint.ImageFolder;
            dllFolder = dcqConstraint.DllFolder;
        }

        /// <summary>
        /// Tạo Button Data
        /// </summary>
        /// <param name="name"> Tên button </param>
        /// <param name="displayName"> Tên hiển thị trên giao diện </param>
        /// <param name="dllName"> File .dll </param>
        /// <param name="fullClassName"> Class lệnh trong file .dll</param>
        /// <param name="image"> File hình ảnh icon </param>
        /// <param name="tooltip"> Nội dung hiển thị khi mở ToolTip </param>
        /// <param name="helperPath"> Đường dẫn đến các gợi ý giúp đỡ </param>
        /// <param name="longDescription"> Mô tả dài </param>
        /// <param name="tooltipImage"> Hình ảnh khi mở ToolTip </param>
        /// <param name="linkYoutube"> Video Youtube mô tả </param>
        /// <returns></returns>
        public PushButtonData CreateButtonData(string name, string displayName, string dllName, string fullClassName, string image, string tooltip, string helperPath = null, string longDescription = null, string tooltipImage = null, string linkYoutube = null)
        {
            // dllName is taken as relative to the configured DLL folder.
            PushButtonData b = new PushButtonData(name, displayName, Path.Combine(dllFolder, dllName), fullClassName);
            // The same file is loaded as two separate images for the large and small icon, with no
            // resizing, so both use the image's own pixel size.
            b.LargeImage = CreateBitmapImage(imageFolder, image);
            b.Image = CreateBitmapImage(imageFolder, image);
            b.ToolTip = tooltip;

            if (!string.IsNullOrEmpty(tooltipImage))
            {
                // UriKind.Absolute requires imageFolder to be an absolute path. A relative path
                // throws here, and this call is not inside a try.
                Uri uriImage = new Uri(Path.Combine(imageFolder, tooltipImage), UriKind.Absolute);
                b.ToolTipImage = new BitmapImage(uriImage);
            }

            if (!string.IsNullOrEmpty(helperPath))
            {
                ContextualHelp contextHelp = new ContextualHelp(ContextualHelpType.ChmFile, helperPath);
                b.SetContextualHelp(contextHelp);
            }

            if (!string.IsNullOrEmpty(linkYoutube))
            {
                ContextualHelp contextHelp = new ContextualHelp(ContextualHelpType.Url, linkYoutube);
                b.SetContextualHelp(contextHelp);
            }

            // Only null is skipped, so an empty string is still assigned. The other optional
            // parameters are checked with IsNullOrEmpty.
            if (longDescription != null)
            {
                b.LongDescription = longDescription;
            }

            return b;
        }

        /// <summary>
        /// Tạo BitmapImage từ đường dẫn file trên ổ đĩa,
        /// nếu không tìm thấy thì fallback lấy từ Embedded Resource của DLL.
        /// </summary>
        public BitmapImage CreateBitmapImage(string ImageFolder, string ImageName)
        {
            try
            {
                // --- Ưu tiên 1: đọc từ file trên ổ đĩa ---
                string imagePath = Path.Combine(ImageFolder, ImageName);
                if (File.Exists(imagePath))
                {
                    return new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                }

                // --- Ưu tiên 2: đọc từ Embedded Resource của DLL ---
                string resourceName = $"TelvoVex.Resources.Image.{ImageName}";
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = stream;
                        // OnLoad decodes the whole image during EndInit, so the bitmap stays
                        // usable after the using block disposes the stream.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad; // Load xong là đóng stream ngay
                        bitmap.EndInit();
                        return bitmap;
                    }
                }
            }
            catch
            {
                // Không tìm thấy file và resource -> trả về null, tránh ném crash Revit
            }

            // Null comes back when neither the file nor the resource exists, or when loading
            // throws, so callers may receive no icon.
            return null;
        }
    }
}
