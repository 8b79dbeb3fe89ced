namespace talnenix.EasyTutu
{
    /// <summary>
    /// 修正パッチ
    /// </summary>
    public class PatchData
    {
        /// <summary>
        /// 書き込み位置(ファイル先頭からのバイト数)
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// 書き込むデータ
        /// </summary>
        public byte[] Data { get; set; }
    }
}
