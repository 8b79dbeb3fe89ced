namespace talnenix.EasyTutu
{
    /// <summary>
    /// 動作モード(動作モードコンボボックスの項目順)
    /// </summary>
    public enum WorkMode
    {
        /// <summary>
        /// 新規インストール
        /// </summary>
        Install,

        /// <summary>
        /// アップデート
        /// </summary>
        Update
    }
}
