/*
 * Holds fixed lookup tables for naming Revit elements: short subtype codes keyed by Revit category
 * name, a list of core material codes, and an ordered list of eight parameter tokens. The two code
 * tables are built lazily, under a lock, by the first call that needs them. EnsureLoaded creates
 * both tables and derives two case-insensitive sets: material root symbols (the text before the
 * first '.') and every subtype code from every category. It assigns the category map last.
 * LoadMaterialCodes, HasCodesFor, GetSubtypes and IsMarkRecognized call EnsureLoaded before
 * reading that shared state, apart from early returns on blank input. Tokens needs no loading and
 * builds a new list on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    /// <summary>
    /// Mã rút gọn theo phân loại Revit (Category) và bảng mã vật liệu tầng lõi.
    /// Dữ liệu cố định trong mã nguồn.
    /// </summary>
    public static class AQNamingCodes
    {
        /// <summary>
        /// Core material list shared by every caller of LoadMaterialCodes; each call gets the same
        /// instance, not a copy. It is filled once inside EnsureLoaded, and _knownSymbols is
        /// derived from it at that moment only. Entries a caller later adds to or removes from the
        /// returned list therefore do not change which mark symbols IsMarkRecognized accepts.
        /// </summary>
        private static List<MaterialCodeItem> _materials;
        /// <summary>
        /// Maps a category name to its subtype code list, with keys compared case-insensitively. It
        /// stays null until EnsureLoaded finishes, and the loader tests this field to decide
        /// whether loading has happened, so it must be the last of the four fields assigned.
        /// GetSubtypes returns the lists inside it directly.
        /// </summary>
        private static Dictionary<string, List<MaterialCodeItem>> _subtypes;
        /// <summary>Ký hiệu gốc (phần trước dấu '.') của các mã tầng lõi.</summary>
        private static HashSet<string> _knownSymbols;
        /// <summary>Các mã đầy đủ (Code) có trong bảng tầng con.</summary>
        private static HashSet<string> _knownSubtypeCodes;

        /// <summary>Nạp lười 2 bảng mặc định (khóa kiểm tra kép).</summary>
        private static void EnsureLoaded()
        {
            // Fast path: once loading has completed, callers return here without taking the lock.
            // The test is on _subtypes rather than on _materials or the sets, so a thread skips
            // loading only after the final assignment of the load has been made.
            if (_subtypes != null)
            {
                return;
            }
            // Only one thread at a time builds the tables. Threads that arrive while a build is
            // running wait here, then find the finished map at the second check and return without
            // building again.
            lock (_initLock)
            {
                // Second check inside the lock. Without it, a thread that waited here while
                // another thread loaded would rebuild both tables and reassign every field. Later
                // callers would then get new list instances while earlier callers still held the
                // old ones.
                if (_subtypes != null)
                {
                    // Another thread completed the load while this one waited for the lock; its
                    // tables are kept as they are.
                    return;
                }

                // DefaultMaterials and DefaultSubtypes construct brand-new collections on every
                // call. Calling them only here, once per successful load, is what makes the lists
                // handed out by LoadMaterialCodes and GetSubtypes shared rather than per call.
                List<MaterialCodeItem> seedMaterials = DefaultMaterials();
                // The copy constructor re-keys the table with a case-insensitive comparer, so
                // lookups such as "walls" or "WALLS" find the "Walls" entry. The source table uses
                // index initializers, so a key written twice with identical text keeps only its
                // last list. Two keys differing only in letter case would instead make this copy
                // throw ArgumentException. No field would be assigned in that case, and the next
                // call would try to load again.
                Dictionary<string, List<MaterialCodeItem>> seedSubtypes = new Dictionary<string, List<MaterialCodeItem>>(DefaultSubtypes(), StringComparer.OrdinalIgnoreCase);

                // Root symbols are the text before the first '.' of each material code; a null
                // code becomes empty and is dropped. For example, "RC.WP" gives "RC", "MU.BR"
                // gives "MU", "W.01" gives "W" and "GZ2" stays "GZ2". The set removes repeats, so
                // the many "GZ" and "GZ.*" entries collapse to one "GZ", and lookups ignore case.
                _knownSymbols = new HashSet<string>(seedMaterials.Select(m => (m.Code ?? "").Split('.')[0]).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
                // Flattens every category's list into one case-insensitive set of trimmed subtype
                // codes and drops empty ones. Codes shared between categories end up in the set
                // once: "FE" appears under Generic Models and Railings, and "FU" under Generic
                // Models, Furniture and Casework. The originating category is not kept, so a mark
                // matches if it belongs to any category.
                _knownSubtypeCodes = new HashSet<string>(seedSubtypes.SelectMany(kv => kv.Value).Select(c => (c.Code ?? "").Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
                // _subtypes gán sau cùng để luồng khác chỉ thấy dữ liệu đã nạp đủ.
                _materials = seedMaterials;
                // After this assignment nothing in the class reassigns any of the four fields, so
                // the tables and derived sets stay fixed for the rest of the process.
                _subtypes = seedSubtypes;
            }
        }

        /// <summary>Danh sách token tham số chuẩn.</summary>
        public static List<string> Tokens => DefaultTokens();

        /// <summary>Tải bảng tra tầng lõi.</summary>
        public static List<MaterialCodeItem> LoadMaterialCodes()
        {
            // Loads on first use. Afterwards this call returns at EnsureLoaded's first check
            // without locking.
            EnsureLoaded();
            // Returns the shared list itself rather than a copy, so changes a caller makes to it
            // are seen by every later caller.
            return _materials;
        }

        /// <summary>True nếu Category Revit đã có bảng tầng con.</summary>
        public static bool HasCodesFor(string categoryName)
        {
            // Null or empty input returns false before loading, so this check never forces the
            // tables to be built. Whitespace is not trimmed: " Walls" is a different key from
            // "Walls" and reports false.
            if (string.IsNullOrEmpty(categoryName))
            {
                return false;
            }
            // Loading happens only once a non-empty name has arrived.
            EnsureLoaded();
            // The match ignores case because of the comparer chosen at load time, so
            // HasCodesFor("structural columns") is true. This is the way to tell a known category
            // from an unknown one, because GetSubtypes returns a non-empty list in both cases.
            return _subtypes.ContainsKey(categoryName);
        }

        /// <summary>Bảng tầng con của Category; chưa có thì trả về một dòng cảnh báo.</summary>
        public static List<MaterialCodeItem> GetSubtypes(string categoryName)
        {
            // Null or empty input gets a new empty list without loading. This is the only path
            // that yields zero items, because an unknown name still produces one warning item.
            if (string.IsNullOrEmpty(categoryName))
            {
                return new List<MaterialCodeItem>();
            }
            EnsureLoaded();
            // A known category returns the shared list from the map, so edits a caller makes
            // persist for every later lookup of that category. An unknown name returns a fresh
            // single-item list: the item is built with an empty first argument and a null third
            // argument, and carries a warning message that embeds the requested name. For
            // "Railing" (singular), for instance, the result is that one warning item rather than
            // the "Railings" codes, since names must match apart from case.
            return _subtypes.TryGetValue(categoryName, out List<MaterialCodeItem> codes)
                ? codes
                : new List<MaterialCodeItem> { new MaterialCodeItem("", $"⚠ Chưa có mã cho \"{categoryName}\" — bổ sung vào AQNamingCodes.cs rồi cập nhật Quy_Tac_Dat_Ten_Revit.md (Phần 4) và build lại", null) };
        }

        /// <summary>True nếu ô rỗng/khoảng trắng, trùng một mã tầng con, hoặc phần trước
        /// dấu '.' là ký hiệu của một mã tầng lõi.</summary>
        public static bool IsMarkRecognized(string mark)
        {
            // Blank or whitespace-only marks count as recognized and return before loading, so an
            // unfilled cell is never reported as unknown.
            if (string.IsNullOrWhiteSpace(mark))
            {
                return true;
            }
            // Loads only for non-blank marks, since both sets used below are built by the loader.
            EnsureLoaded();
            // Only surrounding spaces are removed, and letter case is left as typed. The sets'
            // case-insensitive comparers handle case, so " br1 " becomes "br1" and still matches
            // "BR1".
            string markUp = mark.Trim();
            // First test: the whole trimmed mark against every subtype code of every category, for
            // example "CB2", "PBr" or "fpd". No subtype code contains a dot, so a mark like
            // "RC.WP" always falls through to the symbol test.
            if (_knownSubtypeCodes.Contains(markUp))
            {
                // A full subtype match is accepted before any dot split. "BR1" passes here even
                // though "BR1" is not a material root symbol.
                return true;
            }
            // Split on '.' always yields at least one element, so index 0 exists; without a dot,
            // the whole mark becomes the symbol. The symbol is trimmed again, so "RC . WP" yields
            // "RC".
            string symbol = markUp.Split('.')[0].Trim();
            // Only the prefix is checked; the part after the dot is never compared with a material
            // code. "RC.ANYTHING" and "MU" are both accepted. "W1.5" is rejected: "W1" is a
            // subtype code, but subtype codes are used only in the whole-mark test, and "W1" is
            // not a material root symbol.
            return _knownSymbols.Contains(symbol);
        }

        /// <summary>8 token tham số chuẩn, theo thứ tự tạo tham số.</summary>
        private static List<string> DefaultTokens() => new List<string>
        {
            "Type Mark",
            "Size",
            "Function",
            "CoreMaterialCode",
            "CoreMaterialName",
            "Width",
            "Height",
            "Description"
        };

        /// <summary>Bảng mã tầng con mỗi Category Revit.</summary>
        private static Dictionary<string, List<MaterialCodeItem>> DefaultSubtypes() => new Dictionary<string, List<MaterialCodeItem>>
        {
            ["Walls"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BR", "Tường gạch nung (đất sét nung)", "Clay brick wall"),
                new MaterialCodeItem("BR0", "Gạch nung, không trát", "Clay brick, unplastered"),
                new MaterialCodeItem("BR1", "Gạch nung, trát 1 mặt", "Clay brick, plastered 1 side"),
                new MaterialCodeItem("BR2", "Gạch nung, trát 2 mặt", "Clay brick, plastered 2 sides"),
                new MaterialCodeItem("CB", "Tường gạch không nung (bê tông)", "Concrete block wall"),
                new MaterialCodeItem("CB0", "Gạch không nung, không trát", "Concrete block, unplastered"),
                new MaterialCodeItem("CB1", "Gạch không nung, trát 1 mặt", "Concrete block, plastered 1 side"),
                new MaterialCodeItem("CB2", "Gạch không nung, trát 2 mặt", "Concrete block, plastered 2 sides"),
                new MaterialCodeItem("GB", "Vách thạch cao", "Gypsum board partition"),
                new MaterialCodeItem("GB1", "Vách thạch cao 1 mặt", "Gypsum board, 1 side"),
                new MaterialCodeItem("GB2", "Vách thạch cao 2 mặt", "Gypsum board, 2 sides"),
                new MaterialCodeItem("GZ", "Vách kính", "Curtain wall"),
                new MaterialCodeItem("PA", "Tấm panel", "Panel wall"),
                new MaterialCodeItem("WF1", "Lớp trát vữa", "Mortar plaster finish"),
                new MaterialCodeItem("WF2", "Lớp ốp gạch", "Tile cladding"),
                new MaterialCodeItem("WF3", "Lớp ốp đá", "Stone cladding"),
                new MaterialCodeItem("WF4", "Lớp ốp gỗ/tấm hoàn thiện", "Wood / panel cladding"),
                new MaterialCodeItem("W1", "Tường BTCT chịu lực", "RC bearing wall"),
                new MaterialCodeItem("W2", "Vách hầm BTCT", "RC basement wall"),
                new MaterialCodeItem("W3", "Vách thang máy BTCT", "RC lift shaft wall"),
                new MaterialCodeItem("W4", "Tường bê tông nhẹ ALC", "ALC lightweight wall")
            },
            ["Floors"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("F0", "Sàn hoàn thiện mỏng (<10mm)", "Thin floor finish (<10mm)"),
                new MaterialCodeItem("F1", "Sàn cần hạ nền (gạch/đá)", "Recessed floor (tile / stone)"),
                new MaterialCodeItem("F2", "Sàn nâng", "Raised floor"),
                new MaterialCodeItem("F3", "Sàn loại khác", "Other floor type"),
                new MaterialCodeItem("S", "Bản sàn BTCT", "RC floor slab"),
                new MaterialCodeItem("SB", "Sàn BTCT trên nền đất", "Slab on grade")
            },
            ["Ceilings"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("C1", "Trần thạch cao khung nổi", "Gypsum ceiling, exposed grid (T-bar)"),
                new MaterialCodeItem("C2", "Trần thạch cao khung chìm", "Gypsum ceiling, concealed grid (M-bar)"),
                new MaterialCodeItem("C3", "Trần Aluminum composite", "Aluminium composite ceiling"),
                new MaterialCodeItem("C4", "Trần kim loại/lam", "Metal / louvre ceiling"),
                new MaterialCodeItem("C5", "Trần loại khác", "Other ceiling type")
            },
            ["Roofs"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("R1", "Mái BTCT", "RC roof"),
                new MaterialCodeItem("R2", "Mái kết cấu thép/tôn", "Steel / metal sheet roof"),
                new MaterialCodeItem("R3", "Mái ngói", "Tiled roof"),
                new MaterialCodeItem("R4", "Mái kính", "Glass roof"),
                new MaterialCodeItem("R5", "Mái loại khác", "Other roof type")
            },
            ["Toposolid"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("TP1", "Nền tự nhiên", "Natural ground / site"),
                new MaterialCodeItem("TP2", "Nền phụ trợ tôn nền", "Fill / made ground"),
                new MaterialCodeItem("TP3", "Loại khác", "Other type")
            },
            ["Doors"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SD", "Cửa sắt/thép", "Steel door"),
                new MaterialCodeItem("WD", "Cửa gỗ", "Wood door"),
                new MaterialCodeItem("AD", "Cửa nhôm kính", "Aluminium door"),
                new MaterialCodeItem("GD", "Cửa vách kính", "Glass door"),
                new MaterialCodeItem("ED", "Cửa thang máy", "Elevator door"),
                new MaterialCodeItem("FPD", "Cửa/rèm ngăn cháy", "Fire protective door"),
                new MaterialCodeItem("SS", "Cửa cuốn thép", "Steel shutter")
            },
            ["Windows"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SW", "Cửa sổ khung sắt", "Steel window"),
                new MaterialCodeItem("WW", "Cửa sổ gỗ", "Wood window"),
                new MaterialCodeItem("AW", "Cửa sổ nhôm kính", "Aluminium window"),
                new MaterialCodeItem("GW", "Cửa sổ vách kính", "Glass window")
            },
            ["Generic Models"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FE", "Hàng rào", "Fence"),
                new MaterialCodeItem("FU", "Nội thất", "Furniture")
            },
            ["Stairs"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("ST", "Cầu thang bộ", "Stair"),
                new MaterialCodeItem("SST", "Cầu thang thép", "Steel stair"),
                new MaterialCodeItem("TS", "Bậc tam cấp", "Threshold step"),
                new MaterialCodeItem("SC", "Cầu thang BTCT", "RC structural stair")
            },
            ["Railings"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("RA", "Lan can", "Railing"),
                new MaterialCodeItem("FE", "Hàng rào", "Fence")
            },
            ["Ramps"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("RM", "Đường dốc", "Ramp")
            },
            // Furniture/Casework dùng chung mã FU.
            ["Furniture"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FU", "Nội thất", "Furniture")
            },
            ["Casework"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FU", "Đồ mộc / tủ kệ âm tường (dùng chung mã Furniture)", "Casework (shares Furniture code)")
            },
            ["Plumbing Fixtures"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PF", "Thiết bị vệ sinh", "Plumbing fixture")
            },
            ["Lighting Fixtures"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("LF", "Thiết bị chiếu sáng", "Lighting fixture")
            },
            ["Mechanical Equipment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("ME", "Thiết bị cơ điện", "Mechanical equipment")
            },
            ["Structural Foundations"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("LC", "Lớp bê tông lót móng", "Lean concrete"),
                new MaterialCodeItem("F", "Móng đơn / băng / bè BTCT", "RC footing / strip / raft"),
                new MaterialCodeItem("PC", "Đài cọc", "Pile cap"),
                new MaterialCodeItem("FW", "Tường móng BTCT", "RC foundation wall"),
                new MaterialCodeItem("FS", "Dầm móng / giằng móng BTCT", "RC foundation beam"),
                new MaterialCodeItem("P0", "Cọc khảo sát / thí nghiệm", "Test pile"),
                new MaterialCodeItem("P1", "Cọc đại trà BTCT", "RC working pile")
            },
            ["Structural Columns"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("C", "Cột BTCT / cột thép", "RC / steel column"),
                new MaterialCodeItem("CS", "Cột vách BTCT", "RC shear column")
            },
            ["Structural Framing"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("B", "Dầm BTCT / dầm thép", "RC / steel beam"),
                new MaterialCodeItem("BS", "Dầm phụ / giằng dầm BTCT", "RC secondary beam"),
                new MaterialCodeItem("PUR", "Xà gồ", "Purlin"),
                new MaterialCodeItem("PBr", "Giằng dọc", "Portal bracing"),
                new MaterialCodeItem("CBr", "Giằng cột", "Column bracing"),
                new MaterialCodeItem("RBr", "Giằng mái", "Roof bracing"),
                new MaterialCodeItem("FBr", "Giằng liên kết sàn", "Floor bracing"),
                new MaterialCodeItem("ABr", "Giằng góc", "Angle bracing"),
                new MaterialCodeItem("LT", "Lanh tô", "Lintel")
            },
            ["Structural Connections"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("B1", "Bu lông liên kết", "Connection bolt"),
                new MaterialCodeItem("B2", "Bu lông neo", "Anchor bolt"),
                new MaterialCodeItem("PL", "Bản mã phẳng", "Flat plate"),
                new MaterialCodeItem("LPL", "Bản mã chữ L", "L-plate"),
                new MaterialCodeItem("TPL", "Bản mã chữ T", "T-plate"),
                new MaterialCodeItem("OPL", "Bản mã dạng khác", "Other plate"),
                new MaterialCodeItem("LK", "Chi tiết liên kết cấu kiện", "Member connection detail")
            },
            ["Ducts"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("DU", "Ống gió", "Duct")
            },
            ["Duct Fittings"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("DUF", "Phụ kiện ống gió", "Duct fitting")
            },
            ["Duct Accessories"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("DUA", "Thiết bị phụ trợ ống gió", "Duct accessory")
            },
            ["Duct Insulations"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("DUI", "Bảo ôn ống gió", "Duct insulation")
            },
            ["Duct Linings"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("DUL", "Lớp lót ống gió", "Duct lining")
            },
            ["Flex Ducts"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FDU", "Ống gió mềm", "Flex duct")
            },
            ["Air Terminals"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("AT", "Miệng gió", "Air terminal")
            },
            ["Mechanical Control Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("MCD", "Thiết bị điều khiển cơ", "Mechanical control device")
            },
            ["Sprinklers"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SPK", "Đầu phun chữa cháy", "Sprinkler")
            },
            ["Pipes"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PI", "Ống nước", "Pipe")
            },
            ["Pipe Fittings"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PIF", "Phụ kiện ống nước", "Pipe fitting")
            },
            ["Pipe Accessories"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PIA", "Thiết bị phụ trợ ống nước", "Pipe accessory")
            },
            ["Pipe Insulations"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PII", "Bảo ôn ống nước", "Pipe insulation")
            },
            ["Flex Pipes"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FPI", "Ống nước mềm", "Flex pipe")
            },
            ["Plumbing Equipment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PE", "Thiết bị cấp thoát nước", "Plumbing equipment")
            },
            ["Electrical Equipment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("EE", "Tủ điện / Thiết bị điện", "Electrical equipment")
            },
            ["Electrical Fixtures"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("EF", "Ổ cắm, công tắc", "Electrical fixture")
            },
            ["Lighting Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("LD", "Thiết bị điều khiển chiếu sáng", "Lighting device")
            },
            ["Data Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("DD", "Thiết bị mạng dữ liệu", "Data device")
            },
            ["Communication Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CD", "Thiết bị thông tin liên lạc", "Communication device")
            },
            ["Fire Alarm Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FAD", "Thiết bị báo cháy", "Fire alarm device")
            },
            ["Nurse Call Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("NCD", "Thiết bị gọi y tá", "Nurse call device")
            },
            ["Security Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SEC", "Thiết bị an ninh", "Security device")
            },
            ["Telephone Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("TD", "Thiết bị điện thoại", "Telephone device")
            },
            ["Audio Visual Devices"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("AVD", "Thiết bị nghe nhìn", "Audio visual device")
            },
            ["Conduits"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CO", "Ống luồn dây điện", "Conduit")
            },
            ["Conduit Fittings"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("COF", "Phụ kiện ống luồn dây", "Conduit fitting")
            },
            ["Cable Trays"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CT", "Thang / máng cáp", "Cable tray")
            },
            ["Cable Tray Fittings"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CTF", "Phụ kiện máng cáp", "Cable tray fitting")
            },
            ["Wires"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("WR", "Dây dẫn điện", "Wire")
            },
            ["Columns"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CL", "Cột kiến trúc (ốp/trang trí)", "Architectural column")
            },
            ["Curtain Panels"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CP", "Tấm vách kính", "Curtain panel")
            },
            ["Curtain Systems"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CSY", "Hệ vách kính", "Curtain system")
            },
            ["Curtain Wall Mullions"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CM", "Đố vách kính", "Curtain wall mullion")
            },
            ["Furniture Systems"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FUS", "Hệ nội thất", "Furniture system")
            },
            ["Specialty Equipment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SE", "Thiết bị chuyên dụng", "Specialty equipment")
            },
            ["Food Service Equipment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FSE", "Thiết bị bếp", "Food service equipment")
            },
            ["Medical Equipment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("MED", "Thiết bị y tế", "Medical equipment")
            },
            ["Signage"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SG", "Biển báo", "Signage")
            },
            ["Parts"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PT", "Phần tách lớp", "Part")
            },
            ["Mass"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("MA", "Khối tích nghiên cứu", "Mass")
            },
            ["Shafts"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SH", "Hộp kỹ thuật", "Shaft opening")
            },
            ["Vertical Circulation"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("VC", "Giao thông đứng", "Vertical circulation")
            },
            ["Planting"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PLT", "Cây xanh", "Planting")
            },
            ["Entourage"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("EN", "Người, xe, phối cảnh", "Entourage")
            },
            ["Parking"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PK", "Chỗ đỗ xe", "Parking")
            },
            ["Site"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SI", "Hạ tầng khu đất", "Site")
            },
            ["Roads"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("RD", "Đường giao thông", "Road")
            },
            ["Hardscape"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("HS", "Sân đường lát", "Hardscape")
            },
            ["Structural Beam Systems"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SBS", "Hệ dầm", "Beam system")
            },
            ["Structural Trusses"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("TRS", "Giàn", "Truss")
            },
            ["Structural Stiffeners"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("STF", "Sườn gia cường", "Stiffener")
            },
            ["Structural Rebar"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("RB", "Cốt thép", "Rebar")
            },
            ["Structural Area Reinforcement"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SAR", "Cốt thép vùng", "Area reinforcement")
            },
            ["Structural Path Reinforcement"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SPR", "Cốt thép theo tuyến", "Path reinforcement")
            },
            ["Structural Fabric Reinforcement"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SFR", "Lưới thép hàn", "Fabric reinforcement")
            },
            ["Structural Rebar Couplers"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("RBC", "Ống nối cốt thép", "Rebar coupler")
            },
            ["Structural Tendons"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("TEN", "Cáp dự ứng lực", "Tendon")
            },
            ["Duct Placeholders"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("DUP", "Ống gió sơ phác", "Duct placeholder")
            },
            ["Pipe Placeholders"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PIP", "Ống nước sơ phác", "Pipe placeholder")
            },
            ["MEP Fabrication Ductwork"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FBD", "Ống gió chế tạo", "Fabrication ductwork")
            },
            ["MEP Fabrication Pipework"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FBP", "Ống nước chế tạo", "Fabrication pipework")
            },
            ["MEP Fabrication Containment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FBC", "Máng cáp chế tạo", "Fabrication containment")
            },
            ["MEP Fabrication Hangers"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FBH", "Giá treo chế tạo", "Fabrication hanger")
            },
            ["Fabrication Ductwork"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FBD", "Ống gió chế tạo", "Fabrication ductwork")
            },
            ["Fabrication Pipework"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FBP", "Ống nước chế tạo", "Fabrication pipework")
            },
            ["Fabrication Containment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FBC", "Máng cáp chế tạo", "Fabrication containment")
            },
            ["Fabrication Hangers"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FBH", "Giá treo chế tạo", "Fabrication hanger")
            },
            ["Mechanical Equipment Sets"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("MES", "Cụm thiết bị cơ", "Mechanical equipment set")
            },
            ["MEP Ancillary Framing"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("MAF", "Khung đỡ phụ trợ MEP", "MEP ancillary framing")
            },
            ["Vibration Dampers"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("VDP", "Bộ giảm chấn", "Vibration damper")
            },
            ["Vibration Isolators"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("VIS", "Bộ cách rung", "Vibration isolator")
            },
            ["Vibration Management"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("VMG", "Quản lý chống rung", "Vibration management")
            },
            ["Fire Protection"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("FP", "Thiết bị phòng cháy", "Fire protection")
            },
            ["Zone Equipment"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("ZE", "Thiết bị theo vùng", "Zone equipment")
            },
            ["Stacked Walls"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SKW", "Tường xếp lớp", "Stacked wall")
            },
            ["Multistory Stairs"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("MST", "Thang nhiều tầng", "Multistory stair")
            },
            ["Pads"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PD", "Nền san", "Building pad")
            },
            ["Topography"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("TG", "Địa hình (bản cũ, thay bằng Toposolid)", "Topography (legacy)")
            },
            ["Coordination Model"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("CDM", "Mô hình phối hợp", "Coordination model")
            },
            ["Zoning Envelope"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("ZEV", "Bao quy hoạch", "Zoning envelope")
            },
            ["Sewer"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("SWR", "Thoát nước hạ tầng", "Sewer")
            },
            ["Bridge Abutments"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BAB", "Mố cầu", "Bridge abutment")
            },
            ["Bridge Arches"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BAR", "Vòm cầu", "Bridge arch")
            },
            ["Bridge Bearings"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BBE", "Gối cầu", "Bridge bearing")
            },
            ["Bridge Cables"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BCA", "Cáp cầu", "Bridge cable")
            },
            ["Bridge Decks"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BDK", "Bản mặt cầu", "Bridge deck")
            },
            ["Bridge Foundations"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BFN", "Móng cầu", "Bridge foundation")
            },
            ["Bridge Framing"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BFR", "Khung cầu", "Bridge framing")
            },
            ["Bridge Girders"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BGR", "Dầm cầu", "Bridge girder")
            },
            ["Bridge Piers"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BPR", "Trụ cầu", "Bridge pier")
            },
            ["Bridge Towers"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("BTW", "Tháp cầu", "Bridge tower")
            },
            ["Pier Caps"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PCP", "Xà mũ trụ", "Pier cap")
            },
            ["Pier Columns"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PCL", "Thân trụ", "Pier column")
            },
            ["Pier Piles"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PPL", "Cọc trụ", "Pier pile")
            },
            ["Pier Walls"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("PWL", "Tường trụ", "Pier wall")
            },
            ["Approach Slabs"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("APS", "Bản quá độ", "Approach slab")
            },
            ["Abutment Foundations"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("ABF", "Móng mố", "Abutment foundation")
            },
            ["Abutment Piles"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("ABP", "Cọc mố", "Abutment pile")
            },
            ["Abutment Walls"] = new List<MaterialCodeItem>
            {
                new MaterialCodeItem("ABW", "Tường mố", "Abutment wall")
            }
        };

        /// <summary>Bảng tra TẦNG LÕI vật liệu.</summary>
        private static List<MaterialCodeItem> DefaultMaterials() => new List<MaterialCodeItem>
        {
            new MaterialCodeItem("CC", "Bê tông đổ tại chỗ", "Cast-in-place Concrete"),
            new MaterialCodeItem("RC", "Bê tông cốt thép", "Reinforced Concrete"),
            new MaterialCodeItem("RC.WP", "Bê tông cốt thép chống thấm", "Reinforced Concrete, Waterproofing"),
            new MaterialCodeItem("PC", "Bê tông đúc sẵn", "Precast Concrete"),
            new MaterialCodeItem("PC.ALC", "Tấm bê tông khí chưng áp", "Precast ALC Panel"),
            new MaterialCodeItem("MU.BR", "Khối xây gạch đất nung", "Clay Brick Masonry"),
            new MaterialCodeItem("MU.CB", "Khối xây gạch bê tông", "Concrete Block Masonry"),
            new MaterialCodeItem("MU.AB", "Khối xây gạch khí chưng áp", "Autoclaved Lightweight Block"),
            new MaterialCodeItem("MR", "Vữa trát", "Mortar Plaster"),
            new MaterialCodeItem("MS", "Vữa láng nền", "Mortar Screed"),
            new MaterialCodeItem("WP.U", "Chống thấm polyurethane", "Polyurethane Waterproofing"),
            new MaterialCodeItem("WP.HP", "Chống thấm PU cao su cường độ cao", "High-strength PU Rubber Waterproofing"),
            new MaterialCodeItem("WP.AS", "Chống thấm nhựa đường", "Asphalt Waterproofing"),
            new MaterialCodeItem("WP.CE", "Chống thấm xi măng polymer", "Polymer Cementitious Waterproofing"),
            new MaterialCodeItem("PA.E", "Panel cách nhiệt ngoài nhà", "Insulated Panel, Exterior"),
            new MaterialCodeItem("PA.I", "Panel cách nhiệt trong nhà", "Insulated Panel, Interior"),
            new MaterialCodeItem("LGS", "Khung xương thép nhẹ", "Light Gauge Steel"),
            new MaterialCodeItem("ST", "Thép", "Steel"),
            new MaterialCodeItem("ST.CK", "Thép tấm gân chống trượt", "Checkered Steel Plate"),
            new MaterialCodeItem("SUS", "Thép không gỉ (inox)", "Stainless Steel"),
            new MaterialCodeItem("SUS.CK", "Inox tấm gân chống trượt", "Checkered Stainless Steel"),
            new MaterialCodeItem("AL", "Nhôm", "Aluminum"),
            new MaterialCodeItem("AL.CP", "Tấm nhôm composite", "Aluminum Composite Panel"),
            new MaterialCodeItem("BU", "Đồng thau", "Brass"),
            new MaterialCodeItem("GB", "Tấm thạch cao", "Gypsum Board"),
            new MaterialCodeItem("GB.WP", "Thạch cao chống ẩm", "Gypsum Waterproof"),
            new MaterialCodeItem("GB.FP", "Thạch cao chống cháy", "Gypsum Fireproof"),
            new MaterialCodeItem("GB.SP", "Thạch cao tiêu âm", "Gypsum Soundproof"),
            new MaterialCodeItem("SiB", "Tấm xi măng silicate calcium", "Silicate Calcium Board"),
            new MaterialCodeItem("GW", "Bông thuỷ tinh", "Glasswool"),
            new MaterialCodeItem("RW", "Bông khoáng", "Rockwool"),
            new MaterialCodeItem("SN", "Đá tự nhiên", "Stone"),
            new MaterialCodeItem("SN.G", "Đá granite", "Granite Stone"),
            new MaterialCodeItem("SN.M", "Đá marble", "Marble Stone"),
            new MaterialCodeItem("CE", "Gạch men", "Ceramic Tile"),
            new MaterialCodeItem("CE.NS", "Gạch men chống trơn", "Non-slip Ceramic"),
            new MaterialCodeItem("PO", "Gạch porcelain", "Porcelain Tile"),
            new MaterialCodeItem("PO.SE", "Gạch bán porcelain", "Semi Porcelain Tile"),
            new MaterialCodeItem("CA", "Thảm tấm", "Carpet Tile"),
            new MaterialCodeItem("PV.CB", "Gạch lát bê tông", "Concrete Block Paving"),
            new MaterialCodeItem("PV.GB", "Gạch lát rỗng trồng cỏ", "Hollow Block Paving"),
            new MaterialCodeItem("PV.TB", "Gạch lát terrazzo", "Terrazzo Block Paving"),
            new MaterialCodeItem("EPX", "Sơn epoxy", "Epoxy Paint"),
            new MaterialCodeItem("EP.I", "Sơn nước trong nhà", "Emulsion Paint (Internal)"),
            new MaterialCodeItem("EP.E", "Sơn nước ngoài nhà", "Synthetic Resin Emulsion Paint (External)"),
            new MaterialCodeItem("EP.T", "Sơn nước tạo hiệu ứng", "Emulsion Pattern Paint"),
            new MaterialCodeItem("EP.G", "Sơn nước bóng", "Glossy Emulsion Paint"),
            new MaterialCodeItem("EP.A", "Sơn nước acrylic", "Acrylic Emulsion Paint"),
            new MaterialCodeItem("SOP", "Sơn gốc dầu nhựa tổng hợp", "Synthetic Resin Oil Paint"),
            new MaterialCodeItem("DP", "Sơn chống bụi", "Dust Proof Paint"),
            new MaterialCodeItem("PVC", "Nhựa PVC", "Poly Vinyl Chloride"),
            new MaterialCodeItem("HPL", "Tấm compact HPL", "High Pressure Laminate"),
            new MaterialCodeItem("MDF", "Ván gỗ công nghiệp MDF", "Medium Density Fiberboard"),
            new MaterialCodeItem("W.01", "Gỗ tự nhiên", "Natural Wood"),
            new MaterialCodeItem("W.02", "Gỗ công nghiệp", "Industrial Wood"),
            new MaterialCodeItem("WW", "Giấy dán tường", "Wallpaper"),
            new MaterialCodeItem("WW.DE", "Tấm dán trang trí", "Decoration Sheet"),
            new MaterialCodeItem("AS.B", "Nhựa đường bitum", "Asphalt Bitumen"),
            new MaterialCodeItem("GZ", "Kính", "Glass"),
            new MaterialCodeItem("GZ.FL", "Kính nổi", "Float Glass"),
            new MaterialCodeItem("GZ.F", "Kính chống cháy", "Fire Resistive Glass"),
            new MaterialCodeItem("GZ.T", "Kính cường lực", "Tempered Glass"),
            new MaterialCodeItem("GZ.HS", "Kính bán cường lực", "Heat Strengthened Glass"),
            new MaterialCodeItem("GZ.LM", "Kính dán an toàn", "Laminated Glass"),
            new MaterialCodeItem("GZ.LE", "Kính Low-E", "Low-E Glass"),
            new MaterialCodeItem("GZ2", "Kính hộp", "Double Glazing"),
            new MaterialCodeItem("GZ.FG", "Kính mờ có vân hình", "Figured Molding Glass"),
            new MaterialCodeItem("GZ.GG", "Kính mờ", "Frosted Glass"),
            new MaterialCodeItem("GZ.FW", "Kính có lưới kim loại gia cố", "Wired Sheet Glass"),
            new MaterialCodeItem("GZ.PW", "Kính lưới kim loại đánh bóng", "Polished Wired Glass"),
            new MaterialCodeItem("GZ.HA", "Kính hấp thụ nhiệt", "Heat Absorbing Glass"),
            new MaterialCodeItem("GZ.HH", "Kính phản xạ nhiệt hiệu suất cao", "High Performance Heat Reflecting Glass"),
            new MaterialCodeItem("GZ.HP", "Kính bảo vệ nhiệt", "Heat Protection Glass"),
            new MaterialCodeItem("GZ.HR", "Kính hấp thụ - phản xạ nhiệt", "Heat Absorbing Reflecting Glass"),
            new MaterialCodeItem("GZ.HW", "Kính phản xạ nhiệt", "Heat Reflecting Glass"),
            new MaterialCodeItem("GZ.HRA", "Kính dây kim loại hấp thụ nhiệt", "Heat Absorbing Line Sheet Glass"),
            new MaterialCodeItem("GZ.HRB", "Kính phản xạ nhiệt tráng trong suốt", "Transparent Coated Heat Reflecting Glass"),
            new MaterialCodeItem("GZ.HRC", "Kính đổi màu phản xạ nhiệt", "Color Developing Heat Reflecting Glass")
        };

        /// <summary>
        /// Lock object used by EnsureLoaded. As a static readonly field with an initializer, it is
        /// set before its first use, even though it is declared after the methods that lock on it.
        /// </summary>
        private static readonly object _initLock = new object();
    }
}
