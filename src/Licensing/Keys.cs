/*
 * Holds the embedded public key for verifying signatures. Current decodes it from Base64 on each
 * access, and IsTestBuild is hard-wired to false.
 */
using System;

namespace RalreTec.Licensing
{
    /// <summary>
    /// 验签公钥随插件走。
    /// </summary>
    public static class Keys
    {
        /// <summary>这把钥匙本身不是秘密,写进源码就好。</summary>
        public const string ProductionPublicKey = "5bYbeV4031FNKCyhHB9Pcu2RNzQW7leQdNL9jRUt/as=";

        public static byte[] Current
        {
            // Decodes the constant on every read, so each caller gets its own byte array.
            get { return Convert.FromBase64String(ProductionPublicKey); }
        }

        /// <summary>
        /// 没有测试证书这条分支:生产构建永远不是测试构建。
        /// </summary>
        public static bool IsTestBuild
        {
            get { return false; }
        }
    }
}
