/*
 * Maps a JSON tool request to a paid-feature id, or to null when the request needs no
 * subscription, and gives ids their display names. ForRequest first filters on the app and its
 * version field. It then classifies by op prefix or exact op name, and hands export, pattern and
 * family requests to ExportFeature, PatternFeature and the injected FamiliesNeedPro delegate.
 * Without that delegate, family requests are always free.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RalreTec.Licensing
{
    /// <summary>
    /// 请求属于"哪个功能"。功能 id 与显示名在 <see cref="Names"/> 里;
    /// 判定落在 <see cref="ForRequest"/>。
    /// </summary>
    public static class Features
    {
        /// <summary>
        /// The keys are the ids returned below and by the helpers. The materials entry is built by
        /// concatenation and reads "more than 10 materials a month".
        /// </summary>
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["detail.paste"] = "Paste Detail",
            ["detail.draft"] = "Finish Details › drafting view / detail items",
            ["sheetmaker"] = "Sheet Maker",
            ["openings"] = "Openings",
            ["facade"] = "Facade Patterns",
            ["patterns.library"] = "Model Patterns › pattern library",
            ["patterns.pat"] = "Model Patterns › .pat import",
            ["views.excel"] = "Views & Sheets › Excel / CSV import",
            ["views.organize"] = "Views & Sheets › Project Browser organise",
            ["views.delete"] = "Views & Sheets › bulk delete",
            ["export.naming"] = "Sheets & Export › custom file names",
            ["export.dwg"] = "Sheets & Export › DWG / DXF / DWF",
            ["export.image"] = "Sheets & Export › image export",
            ["export.print"] = "Sheets & Export › print",
            ["live.render"] = "Live View › high-resolution render",
            ["live.markup"] = "Live View › Markup",
            ["live.pdf"] = "Live View › PDF export",
            ["materials.unlimited"] = "Material Library › more than " + 10 + " materials a month",
            ["tags.smart"] = "Tag Library › Smart Tag",
            ["tags.edit"] = "Tag Library › tag label editing",
            ["families.pro"] = "Family Library › Pro families"
        };

        /// <summary>
        /// Builds the refusal a page gets for a blocked request, copying rid and op from the
        /// request when present so the page can match it to its call.
        /// </summary>
        public static JObject Locked(JObject j, string feature)
        {
            JObject o = new JObject
            {
                ["ok"] = false,
                ["locked"] = feature,
                ["text"] = "🔒 " + Features.NameOf(feature) + " is a Pro feature. Start the 14-day free trial or enter a license key (RALRETEC › Account).",
            };
            if (j?["rid"] != null) o["rid"] = j["rid"];
            if (j?["op"] != null) o["op"] = j["op"];
            return o;
        }

        /// <summary>The three numbers the paywall prints: which plan, how long it lasts, and how
        /// many materials are left this month (-1 on a plan that has no count).</summary>
        public static JObject PlanInfo()
        {
            JObject j = LicenseManager.Evaluate().ToJson();
            int left = LicenseManager.MaterialsLeft();
            // MaterialsLeft returns int.MaxValue on plans without a count, which the page receives
            // as -1; the monthly allowance is sent as a fixed 10.
            j["materials_left"] = left == int.MaxValue ? -1 : left;
            j["materials_per_month"] = 10;
            return j;
        }

        /// <summary>功能 id 的显示名;未知 id 原样返回,null 返回 "This tool"。</summary>
        public static string NameOf(string id)
        {
            if (id == null) return "This tool";
            string n;
            // "export.dwg" gives "Sheets & Export › DWG / DXF / DWF". An unlisted id such as "foo"
            // comes back as "foo".
            return Names.TryGetValue(id, out n) ? n : id;
        }

        /// <summary>把请求翻译成功能 id;不属于任何功能的请求返回 null(照常执行)。</summary>
        public static string ForRequest(JObject j)
        {
            // A request without this app value, or a null request, is never gated here.
            if (j == null || (string)j["app"] != "finish-detailer") return null;
            var v = (int?)j["v"] ?? 1;            // v 缺省按 1 算
            // A missing v gives 1, so "detail.draft". A v of exactly 2 is free whatever its op.
            // Only v of 3 or more reaches the op checks.
            if (v < 2) return "detail.draft";
            if (v == 2) return null;

            var op = (string)j["op"] ?? "";
            // The prefix tests run before the switch, so any op beginning with dw, ov or fp is
            // classified here.
            if (op.StartsWith("dw")) return "sheetmaker";
            if (op.StartsWith("ov")) return "openings";
            if (op.StartsWith("fp")) return "facade";
            switch (op)
            {
                case "vsExcel": return "views.excel";
                case "vsOrg": return "views.organize";
                case "vsDelete": return "views.delete";
                case "tagSmart":
                    // A missing act counts as "info", which is free. Any other act is Smart Tag.
                    return (((string)j["act"] ?? "info") == "info") ? null : "tags.smart";
                case "tagEdit": return "tags.edit";
                case "texCreate": return "materials";
                case "sheetsExport": return ExportFeature(j);
                case "applyPattern": return PatternFeature(j);
                case "famLoad":
                case "famCloudGet":
                    // Without the injected delegate, family loads and downloads are always free.
                    return (FamiliesNeedPro != null && FamiliesNeedPro(j)) ? "families.pro" : null;
                default: return null;
            }
        }

        /// <summary>
        /// 族是不是 Pro 由 <see cref="FamCloud"/> 的清单决定,这里注入判定,只问一句"这条请求里有 pro 族吗"。
        /// 没注入时族请求一律免检。
        /// </summary>
        public static Func<JObject, bool> FamiliesNeedPro;

        /// <summary>
        /// 导出哪个格式算哪个:PDF 免费;DWG/DXF/DWF、图片、打印各归其项,
        /// 未知的格式开关归 export.dwg。
        /// </summary>
        static string ExportFeature(JObject j)
        {
            // The first enabled non-PDF format in property order decides.
            // {"pdf":true,"dwg":false,"img":true} skips pdf and dwg and returns export.image.
            var f = j["formats"] as JObject ?? new JObject();
            foreach (var p in f.Properties())
            {
                if (p.Value == null || p.Value.Type == JTokenType.Null) continue;
                // Only null and boolean false count as off. Any other value, such as a string or
                // the number 0, counts as on.
                if (p.Value.Type == JTokenType.Boolean && !(bool)p.Value) continue;   // false = 没开,不算
                switch (p.Name)
                {
                    case "pdf": continue;            // PDF 免费
                    case "dwg": case "dxf": case "dwf": return "export.dwg";
                    case "img": return "export.image";
                    case "print": return "export.print";
                    // 任何带值的格式开关都归 export —— 归不到具体项就归 dwg,绝不静默漏成免费。
                    default: return "export.dwg";
                }
            }
            // 没选任何非 PDF 格式,但改了文件名规则 → 命名方案是 Pro
            if (!IsDefaultRule(j["rule"] as JArray)) return "export.naming";
            return null;                             // 只出 PDF 且名字没动 → 免费
        }

        /// <summary>
        /// 是不是"默认命名规则":没有规则,单段的 View Name / Sheet Name / Sheet Number,
        /// 或者"编号 - 名称"双段。
        /// </summary>
        public static bool IsDefaultRule(JArray rule)
        {
            // A missing or empty rule counts as default.
            if (rule == null || rule.Count == 0) return true;
            Func<JToken, string, string, bool> isPlainDefault = (t, p, sep) =>
            {
                if (!(t is JObject o)) return false;
                // A plain segment has the given parameter, src absent or "e", no prefix or suffix,
                // no fixed value and exactly the given separator.
                return (string)o["p"] == p && ((string)o["src"] ?? "e") == "e"
                    && string.IsNullOrEmpty((string)o["pre"]) && string.IsNullOrEmpty((string)o["suf"])
                    && o["fixed"] == null && ((string)o["sep"] ?? "") == sep;
            };
            if (rule.Count == 1)                     // Sheet Number/Sheet Name/View Name 单值都是默认
                return isPlainDefault(rule[0], "View Name", "") || isPlainDefault(rule[0], "Sheet Name", "") ||
                    isPlainDefault(rule[0], "Sheet Number", "");
            // [{"p":"Sheet Number","sep":" - "},{"p":"Sheet Name"}] is default. Adding "pre":"A-"
            // to either segment makes it custom, so export.naming.
            if (rule.Count == 2)                     // 编号 - 名称 双段
                return isPlainDefault(rule[0], "Sheet Number", " - ") && isPlainDefault(rule[1], "Sheet Name", "");
            return false;
        }

        static string PatternFeature(JObject j)
        {
            var grids = j["grids"] as JArray;
            // A request with no grids is free even when src is "pat", because this check comes
            // first.
            if (grids == null || grids.Count == 0) return null;
            var gen = (string)j["gen"] ?? "";
            if ((string)j["src"] == "pat") return "patterns.pat";
            // 纯 grid/half + ≤4 网格 + 零旋转 + 每格不超过 2 段才是免费
            if (gen != "grid" && gen != "half") return "patterns.library";
            if (grids.Count > 4) return "patterns.library";
            foreach (var g in grids)
            {
                // The angle is folded into [0,90). -90 and 180 become 0, which is free. 45 is Pro.
                // 89.995 is within the 0.01 tolerance and free.
                double ang = ((double?)g["a"] ?? 0) % 90; if (ang < 0) ang += 90;
                if (ang > 0.01 && ang < 89.99) return "patterns.library";
                var segs = g["seg"] as JArray;
                // A grid with more than two segments is Pro. A grid with no seg array passes.
                if (segs != null && segs.Count > 2) return "patterns.library";
            }
            return null;
        }
    }
}
