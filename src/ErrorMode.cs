namespace talnenix.EasyTutu
{
    /// <summary>
    /// エラー発生時の動作
    /// </summary>
    public enum ErrorMode
    {
        /// <summary>
        /// 処理を中止する(top)
        /// </summary>
        Abort,

        /// <summary>
        /// 処理を続行する(false)
        /// </summary>
        Continue
    }
}
