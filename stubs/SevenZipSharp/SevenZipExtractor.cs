// SevenZipSharp の代替: 呼び出されるメンバのみを持ち、展開は SharpCompress に任せる
using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace SevenZip
{
    /// <summary>
    /// アーカイブの展開(7z、zip など SharpCompress が開ける形式)
    /// </summary>
    public sealed class SevenZipExtractor : SevenZipBase, IDisposable
    {
        /// <summary>
        /// アーカイブのパス
        /// </summary>
        private readonly string archivePath;

        /// <summary>
        /// 開いたアーカイブ
        /// </summary>
        private IArchive archive;

        /// <summary>
        /// 展開するアーカイブを指定する
        /// </summary>
        /// <param name="archiveFullName"></param>
        public SevenZipExtractor(string archiveFullName)
        {
            archivePath = archiveFullName;
        }

        /// <summary>
        /// サブディレクトリを保って展開するか
        /// </summary>
        public bool PreserveDirectoryStructure { get; set; }

        /// <summary>
        /// 展開の進捗
        /// </summary>
        public event EventHandler<ProgressEventArgs> Extracting;

        /// <summary>
        /// 展開の終了
        /// </summary>
        public event EventHandler<EventArgs> ExtractionFinished;

        /// <summary>
        /// 全ての項目をディレクトリに上書きで展開する
        /// </summary>
        /// <param name="directory"></param>
        public void ExtractArchive(string directory)
        {
            try
            {
                archive = ArchiveFactory.Open(archivePath);
                Directory.CreateDirectory(directory);
                ExtractionOptions options = new ExtractionOptions { ExtractFullPath = PreserveDirectoryStructure, Overwrite = true };
                int count = 0;
                foreach (IArchiveEntry entry in archive.Entries) count++;
                int done = 0;
                foreach (IArchiveEntry entry in archive.Entries)
                {
                    if (!entry.IsDirectory) entry.WriteToDirectory(directory, options);
                    done++;
                    // Progress here is the share of entries handled, directories included, so a
                    // large file moves it no more than a small one, whereas SevenZipSharp reports
                    // the share of bytes unpacked.
                    if (Extracting != null) Extracting(this, new ProgressEventArgs((byte)(done * 100 / count)));
                }
            }
            finally
            {
                if (ExtractionFinished != null) ExtractionFinished(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// アーカイブを閉じる
        /// </summary>
        public void Dispose()
        {
            if (archive != null) archive.Dispose();
            archive = null;
        }
    }
}
