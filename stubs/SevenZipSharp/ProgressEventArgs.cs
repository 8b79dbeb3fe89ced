// SevenZipSharp の代替: 呼び出されるメンバのみを持ち、展開は SharpCompress に任せる
using System;

namespace SevenZip
{
    /// <summary>
    /// 展開の進捗
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// 進捗を設定する
        /// </summary>
        /// <param name="percentDone"></param>
        public ProgressEventArgs(byte percentDone)
        {
            PercentDone = percentDone;
        }

        /// <summary>
        /// 展開済みの割合(%)
        /// </summary>
        public byte PercentDone { get; }
    }
}
