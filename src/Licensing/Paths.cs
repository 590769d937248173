/*
 * Gathers the per-user locations under Root and the server base address. Other paths are computed
 * from Root on each access, so reassigning Root moves them all. Config re-reads config.json on
 * every ApiBase access.
 */
using System;
using System.IO;
using System.Text;

namespace RalreTec.Licensing
{
    /// <summary>
    /// 授权文件、配置和下载的族都放在用户的 AppData 目录下,路径唯一。
    /// </summary>
    public static class Paths
    {
        /// <summary>测试可替换(默认取 <see cref="System.Environment.GetFolderPath(System.Environment.SpecialFolder)"/>)。</summary>
        public static string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALRETEC");

        public static string LicenseFile { get { return Path.Combine(Root, "license.dat"); } }
        public static string ConfigFile { get { return Path.Combine(Root, "config.json"); } }

        /// <summary>参数族库目录 —— 放下载下来的 RFA。</summary>
        public static string FamiliesDir { get { return Path.Combine(Root, "Families"); } }
    }

    /// <summary>
    /// 服务端地址:config.json 里的覆盖项,没有就用默认地址。
    /// </summary>
    public static class Config
    {
        /// <summary>默认服务端地址。</summary>
        public const string DefaultApiBase = "https://www.ralretec.net";

        /// <summary>
        /// A missing or unparsable config file yields an empty object, so callers fall back to
        /// defaults.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject Read()
        {
            try
            {
                if (File.Exists(Paths.ConfigFile))
                    return Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Paths.ConfigFile, Encoding.UTF8));
            }
            catch { }
            return new Newtonsoft.Json.Linq.JObject();
        }

        /// <summary>
        /// 当前生效的服务端地址。只有一个覆盖项 <c>apiBase</c>;
        /// 不是 http:// 或 https:// 开头就回默认。
        /// </summary>
        public static string ApiBase
        {
            get
            {
                // Trailing slashes are removed so callers can append paths that start with
                // "/api/".
                var v = ((string)Read()["apiBase"] ?? "").Trim().TrimEnd('/');
                // A missing, empty or non-http(s) value gives the default.
                if (!v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return DefaultApiBase;
                return v;
            }
        }

        /// <summary>The texture catalogue's address: "texBase" in config.json when it is an http(s) one, else the catalogue's own.</summary>
        public static string TexBase
        {
            get
            {
                var v = ((string)Read()["texBase"] ?? "").Trim().TrimEnd('/');
                return v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? v : "https://ambientcg.com";
            }
        }
    }
}
