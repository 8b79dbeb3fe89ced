// SevenZipSharp の代替: 呼び出されるメンバのみを持ち、展開は SharpCompress に任せる
namespace SevenZip
{
    /// <summary>
    /// 7z ライブラリの共通設定
    /// </summary>
    public abstract class SevenZipBase
    {
        /// <summary>
        /// 7z ライブラリのパス(SharpCompress で展開するため読み込みはしない)
        /// </summary>
        private static string libraryPath;

        /// <summary>
        /// 7z ライブラリのパスを設定する
        /// </summary>
        /// <param name="libraryPath"></param>
        public static void SetLibraryPath(string libraryPath)
        {
            SevenZipBase.libraryPath = libraryPath;
        }
    }
}
