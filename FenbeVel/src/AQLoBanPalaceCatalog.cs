/*
 * Holds the fixed ruler profiles as static instances. Each profile pairs a cycle length in mm with
 * an ordered array of palaces, and each palace has a good or bad flag and its small names. Get
 * maps a profile kind to one of the instances. Nothing here computes a position; the data is only
 * read through getter-only properties.
 */
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>Immutable palace row: name, good/bad, and its small palace names.</summary>
    public sealed class AQLoBanPalace
    {
        public string Name { get; }
        public bool IsGood { get; }
        public IReadOnlyList<string> SmallNames { get; }

        /// <summary>
        /// Because of params, the small names can be listed inline. The count varies by profile:
        /// five per palace in ClearOpening and four in Building and Memorial.
        /// </summary>
        public AQLoBanPalace(string name, bool isGood, params string[] smallNames)
        {
            Name = name;
            IsGood = isGood;
            SmallNames = smallNames;
        }
    }

    /// <summary>Immutable, versioned ruler profile: its cycle length in mm and
    /// its palaces in order.</summary>
    public sealed class AQLoBanProfile
    {
        /// <summary>
        /// A single constant shared by every profile rather than a per-instance value.
        /// </summary>
        public const string DataVersion = "1";

        public AQLoBanProfileKind Kind { get; }
        public string Id { get; }
        public string DisplayName { get; }
        public double CycleMm { get; }
        public IReadOnlyList<AQLoBanPalace> Palaces { get; }

        public AQLoBanProfile(AQLoBanProfileKind kind, string id, string displayName,
            double cycleMm, IReadOnlyList<AQLoBanPalace> palaces)
        {
            Kind = kind;
            Id = id;
            DisplayName = displayName;
            CycleMm = cycleMm;
            Palaces = palaces;
        }

        /// <summary>
        /// Any kind other than Building or Memorial falls to ClearOpening, and that includes
        /// undefined enum values.
        /// </summary>
        public static AQLoBanProfile Get(AQLoBanProfileKind kind)
        {
            switch (kind)
            {
                case AQLoBanProfileKind.Building: return Building;
                case AQLoBanProfileKind.Memorial: return Memorial;
                default: return ClearOpening;
            }
        }

        /// <summary>
        /// Eight palaces, four of them good. Small names are not unique within a profile, since two
        /// of them repeat here, so they cannot serve as keys.
        /// </summary>
        public static readonly AQLoBanProfile ClearOpening = new AQLoBanProfile(
            AQLoBanProfileKind.ClearOpening,
            "clear-522",
            "Clear opening — 522 mm", 522d,
            new AQLoBanPalace[]
            {
                new AQLoBanPalace("Quý Nhân", true, "Quyền Lộc", "Trung Tín", "Tác Quan", "Phát Đạt", "Thông Minh"),
                new AQLoBanPalace("Hiểm Họa", false, "Án Thành", "Hỗn Nhân", "Thất Hiếu", "Tai Họa", "Trường Bệnh"),
                new AQLoBanPalace("Thiên Tai", false, "Hoàn Tử", "Quan Tài", "Thân Tàn", "Thất Tài", "Hệ Quả"),
                new AQLoBanPalace("Thiên Tài", true, "Thi Thơ", "Văn Học", "Thanh Quý", "Tác Lộc", "Thiên Lộc"),
                new AQLoBanPalace("Nhân Lộc", true, "Trí Tôn", "Phú Quý", "Tiến Bửu", "Thập Thiện", "Văn Chương"),
                new AQLoBanPalace("Cô Độc", false, "Bạc Nghịch", "Vô Vọng", "Ly Tán", "Tửu Thục", "Dâm Dục"),
                new AQLoBanPalace("Thiên Tặc", false, "Phong Bệnh", "Chiêu Ôn", "Ôn Tai", "Ngục Tù", "Quan Tài"),
                new AQLoBanPalace("Tể Tướng", true, "Đại Tài", "Thi Thơ", "Hoạch Tài", "Hiếu Tử", "Quý Nhân")
            });

        /// <summary>
        /// Eight palaces, four good, in an order that alternates good and bad pairs after the
        /// first.
        /// </summary>
        public static readonly AQLoBanProfile Building = new AQLoBanProfile(
            AQLoBanProfileKind.Building,
            "building-429",
            "Building dimensions — 429 mm", 429d,
            new AQLoBanPalace[]
            {
                new AQLoBanPalace("Tài", true, "Tài Đức", "Báo Khố", "Lục Hợp", "Nghênh Phúc"),
                new AQLoBanPalace("Bệnh", false, "Thoát Tài", "Công Sự", "Lao Chấp", "Cô Quả"),
                new AQLoBanPalace("Ly", false, "Trưởng Khố", "Kiếp Tài", "Quan Quỷ", "Thất Thoát"),
                new AQLoBanPalace("Nghĩa", true, "Thêm Đinh", "Ích Lợi", "Quý Tử", "Đại Cát"),
                new AQLoBanPalace("Quan", true, "Thuận Khoa", "Hoành Tài", "Tiến Ích", "Phú Quý"),
                new AQLoBanPalace("Kiếp", false, "Tử Biệt", "Thoái Khẩu", "Ly Hương", "Tài Thất"),
                new AQLoBanPalace("Hại", false, "Tai Chí", "Tử Tuyệt", "Bệnh Lâm", "Khẩu Thiệt"),
                new AQLoBanPalace("Bản", true, "Tài Chí", "Đăng Khoa", "Tiến Bảo", "Hưng Vượng")
            });

        /// <summary>
        /// Ten palaces, unlike the other two profiles, with six good and four bad, so code reading
        /// Palaces must not assume a fixed count.
        /// </summary>
        public static readonly AQLoBanProfile Memorial = new AQLoBanProfile(
            AQLoBanProfileKind.Memorial,
            "memorial-388",
            "Memorial dimensions — 388 mm", 388d,
            new AQLoBanPalace[]
            {
                new AQLoBanPalace("Đinh", true, "Phúc Tinh", "Cập Đệ", "Tài Vượng", "Đăng Khoa"),
                new AQLoBanPalace("Hại", false, "Khẩu Thiệt", "Lâm Bệnh", "Tử Tuyệt", "Họa Chí"),
                new AQLoBanPalace("Vượng", true, "Thiên Đức", "Hỷ Sự", "Tiến Bảo", "Nạp Phúc"),
                new AQLoBanPalace("Khổ", false, "Thất Thoát", "Quan Quỷ", "Kiếp Tài", "Vô Tự"),
                new AQLoBanPalace("Nghĩa", true, "Đại Cát", "Tài Vượng", "Lợi Ích", "Thiên Khố"),
                new AQLoBanPalace("Quan", true, "Phú Quý", "Tiến Bảo", "Tài Lộc", "Thuận Khoa"),
                new AQLoBanPalace("Tử", false, "Ly Hương", "Tử Biệt", "Thoái Đinh", "Thất Tài"),
                new AQLoBanPalace("Hưng", true, "Đăng Khoa", "Quý Tử", "Thêm Đinh", "Hưng Vượng"),
                new AQLoBanPalace("Thất", false, "Cô Quả", "Lao Chấp", "Công Sự", "Thoát Tài"),
                new AQLoBanPalace("Tài", true, "Nghênh Phúc", "Lục Hợp", "Tiến Bảo", "Tài Đức")
            });
    }
}
