/*
 * Drives a WPF form that collects three folders (an install location, a cache location and a tool
 * location), checks them as they are typed, and then runs a scripted copy-and-extract job on a
 * BackgroundWorker. The constructor decides the package type by looking for a Java folder beside
 * the executable, pre-fills two folders from the registry, and colours each input box by validity.
 * On start, startWork freezes the trimmed folder paths into fields and launches tExec_DoWork. That
 * worker runs loadCommandFile, executeCommands, writeIniInfo, extractArchives and, in Update mode,
 * applyPatchToJar and copyLicenseFiles, each only after the previous one succeeded. The worker
 * never touches controls; every message goes through ReportProgress to the log box, and
 * tExec_WorkCompleted saves that log on success. The shared errorMode field is switched by top and
 * false lines, so the parse, copy and extract passes walk the same command list in the same order.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Forms;
using SevenZip;
using System.Reflection;

namespace talnenix.EasyTutu
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        #region メンバ定義

        /// <summary>
        /// インストール先ディレクトリ
        /// </summary>
        protected string tutuDirS = "";

        /// <summary>
        /// キャッシュ格納ディレクトリ
        /// </summary>
        protected string cachDirS = "";

        /// <summary>
        /// ツール格納ディレクトリ
        /// </summary>
        protected string toolDirS = "";

        /// <summary>
        /// 保管ディレクトリ
        /// </summary>
        protected string stockDirS = "";

        /// <summary>
        /// ツール配置ディレクトリ
        /// </summary>
        protected string poolDirS = "";

        /// <summary>
        /// モード(インストールまたはアップデート)
        /// </summary>
        protected readonly bool isModeInstall;

        /// <summary>
        /// 展開の進捗(%)
        /// </summary>
        protected byte extractPercent;

        /// <summary>
        /// 動作モード
        /// </summary>
        protected WorkMode workMode;

        /// <summary>
        /// エラー発生時の動作
        /// </summary>
        protected ErrorMode errorMode;

        /// <summary>
        /// 読み込んだコマンド
        /// </summary>
        protected string[] commands;

        /// <summary>
        /// 非同期処理
        /// </summary>
        protected BackgroundWorker tExec;

        /// <summary>
        /// 関連ファイルをコピーするか
        /// </summary>
        protected bool isCopyLicense;

        /// <summary>
        /// 処理が完了したか
        /// </summary>
        protected bool isFinished;

        /// <summary>
        /// 修正パッチ(未修正のファイル用)
        /// </summary>
        protected readonly PatchData[] originalPatches;

        /// <summary>
        /// 修正パッチ(修正済みのファイル用)
        /// </summary>
        protected readonly PatchData[] updatedPatches;
        #endregion

        #region メソッド定義

        /// <summary>
        /// 画面を初期化しレジストリからインストール先を読込む
        /// </summary>
        public MainWindow()
        {
            // InitializeComponent must run first because loadRegistryInfo and checkInputInfo below
            // read and write the input boxes it creates. isModeInstall is readonly, so the
            // Java-folder test decides once, for the window's lifetime, which runtime file
            // checkTakeinInfo requires and which 7z.dll extractArchives loads.
            InitializeComponent();
            // 実行ファイルと同じ場所にJavaフォルダがあればインストール用の配布物
            isModeInstall = Directory.Exists(string.Format(@"{0}\Java", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)));
            // 修正パッチのデータは同梱していない
            originalPatches = new PatchData[0];
            // With both arrays empty, applyPatchToJar still opens tutu.jar for writing, but its
            // loop performs no writes whichever set it picks.
            updatedPatches = new PatchData[0];
            // Runs before checkInputInfo so the first colouring reflects any registry values.
            // Assigning Text here also raises the TextChanged handlers, and the explicit call
            // below covers boxes that stay unchanged.
            loadRegistryInfo();
            checkInputInfo();
        }

        /// <summary>
        /// INIファイル読込API
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string lpApplicationName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// INIファイル書込API
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// レジストリからインストール先を読込む
        /// </summary>
        protected void loadRegistryInfo()
        {
            // Fills the install box from one registry value and the cache box from another, but
            // only when the expected files actually sit in that folder; otherwise the box is left
            // as it was.
            string buf;

            // インストール先とキャッシュ先が配置されているか確認し自動入力する
            buf = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\DTI\T34", "pf", string.Empty);
            // Registry.GetValue returns null when the key itself is missing and the supplied empty
            // default when only the value is missing, so the null test covers the missing-key
            // case.
            if (buf != null)
            {
                // A trailing backslash lets the file name be appended directly. For example,
                // C:\App becomes C:\App\ and the probe is C:\App\tutu.jar; the box then holds the
                // backslash-terminated form, which getTutuInfo and startWork both accept.
                if (!buf.EndsWith(@"\")) buf += @"\";
                // The install folder is accepted with either tutu.jar or Tutu.exe, while the cache
                // folder below is accepted only with tutu.jar.
                if (File.Exists(buf + @"tutu.jar") || File.Exists(buf + @"Tutu.exe")) tutuDirIB.Text = buf;
            }
            buf = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\DesperateTechnologies\TuTu", "pf", string.Empty);
            if (buf != null)
            {
                if (!buf.EndsWith(@"\")) buf += @"\";
                if (File.Exists(buf + @"tutu.jar")) cachDirIB.Text = buf;
            }
        }

        /// <summary>
        /// フォルダ参照ダイアログ
        /// </summary>
        /// <param name="buttonLabel"></param>
        /// <param name="location"></param>
        /// <returns></returns>
        protected string folderRef(string buttonLabel, string location)
        {
            // Opens the picker at the current box value when that folder exists, or at the
            // process's current directory otherwise. Make New Folder is offered, so the user can
            // create the tool folder from here.
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.ShowNewFolderButton = true;
            dialog.Description = string.Format(@"""{0}""をクリックしてフォルダを選択してください", buttonLabel);
            dialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
            dialog.SelectedPath = location.Length > 0 && System.IO.Directory.Exists(location) ? location : System.Environment.CurrentDirectory;

            DialogResult result = dialog.ShowDialog();
            // Cancel hands back the caller's own text untouched, which may lack the trailing
            // backslash that an accepted selection always gets.
            if (result == System.Windows.Forms.DialogResult.Cancel) return location;
            // Drive roots such as D:\ already end in a backslash, so only other folders get one
            // appended.
            if (!dialog.SelectedPath.EndsWith(@"\")) return dialog.SelectedPath + @"\";
            return dialog.SelectedPath;
        }

        /// <summary>
        /// インストール先から情報を取得
        /// </summary>
        /// <returns></returns>
        protected bool getTutuInfo()
        {
            // Valid only when the folder exists, contains a subfolder named
            // chrome_100_percent.pak, and holds tutu.jar or Tutu.exe below a fixed size. The jar
            // is tested first; the exe is tried only when the jar is missing or too large.
            string tutuDir = tutuDirIB.Text.Trim();
            if (!tutuDir.EndsWith(@"\")) tutuDir += @"\";
            // The .pak name is tested with Directory.Exists, so only a folder of that name
            // satisfies the test, not a plain file.
            if (Directory.Exists(tutuDir) && Directory.Exists(tutuDir + @"chrome_100_percent.pak"))
            {
                if (File.Exists(tutuDir + @"tutu.jar"))
                {
                    FileInfo tutuInfo = new FileInfo(tutuDir + @"tutu.jar");
                    // The size limit applies to each candidate separately, so a large tutu.jar
                    // does not stop a small Tutu.exe from qualifying.
                    if (tutuInfo.Length < 7000000) return true;
                }
                if (File.Exists(tutuDir + @"Tutu.exe"))
                {
                    FileInfo tutuInfo = new FileInfo(tutuDir + @"Tutu.exe");
                    if (tutuInfo.Length < 7000000) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// キャッシュ格納先から情報を取得
        /// </summary>
        /// <returns></returns>
        protected bool getCachInfo()
        {
            // Stricter than getTutuInfo: the cache folder needs the chrome_100_percent.pak
            // subfolder, tutu.jar and UrlL.txt, and the jar's length must equal exactly one of two
            // fixed byte counts. applyPatchToJar later compares the copied jar with the first of
            // these counts to choose its patch set.
            string cachDir = cachDirIB.Text.Trim();
            if (!cachDir.EndsWith(@"\")) cachDir += @"\";
            if (Directory.Exists(cachDir) && Directory.Exists(cachDir + @"chrome_100_percent.pak") && File.Exists(cachDir + @"tutu.jar") && File.Exists(cachDir + @"UrlL.txt"))
            {
                FileInfo cachInfo = new FileInfo(cachDir + @"tutu.jar");
                if (cachInfo.Length == 7417902 || cachInfo.Length == 7839790) return true;
            }
            return false;
        }

        /// <summary>
        /// ツール格納先が妥当か確認する
        /// </summary>
        /// <returns></returns>
        protected bool getToolInfo()
        {
            // Accepts a path whose characters all pass checkSJIS and that either does not exist
            // yet or has no files directly inside it. Subfolders do not count, since only GetFiles
            // is consulted. The backslash is added before the test, so an empty box is tested as a
            // lone backslash.
            string toolDir = toolDirIB.Text.Trim();
            if (!toolDir.EndsWith(@"\")) toolDir += @"\";
            return toolDir.Length > 0 && checkSJIS(toolDir) && (!Directory.Exists(toolDir) || (Directory.Exists(toolDir) && Directory.GetFiles(toolDir).Length == 0));
        }

        /// <summary>
        /// 必要な事前情報が入力されたかチェックする
        /// </summary>
        protected void checkInputInfo()
        {
            // Only colours the boxes, white for valid and light sky blue for invalid; it blocks
            // nothing. The blocking checks, with messages, run again in checkTakeinInfo when the
            // start button is pressed.
            tutuDirIB.Background = getTutuInfo() ? Brushes.White : Brushes.LightSkyBlue;
            cachDirIB.Background = getCachInfo() ? Brushes.White : Brushes.LightSkyBlue;
            toolDirIB.Background = getToolInfo() ? Brushes.White : Brushes.LightSkyBlue;
        }

        /// <summary>
        /// マルチバイト(ShiftJIS)文字列判定
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        protected bool checkSJIS(string text)
        {
            // Matches any run of characters outside printable ASCII and the half-width katakana
            // range. The method returns true when no such character is present.
            Regex reg = new Regex(@"[^ -\~｡-ﾟ]+");
            // An empty string has no match and so passes. For example, C:\Tools passes, while a
            // path containing full-width characters such as ツール fails because they lie outside
            // both allowed ranges.
            return !reg.IsMatch(text);
        }

        /// <summary>
        /// ユーザー入力情報のエラーチェック
        /// </summary>
        /// <returns></returns>
        protected bool checkTakeinInfo()
        {
            // 操作モードが未選択
            if (modeCB.SelectedIndex < 0)
            {
                // Checks run in a fixed order and stop at the first failure, moving focus to the
                // box that needs changing. SelectedIndex is -1 both before any choice and after a
                // successful run, when tExec_WorkCompleted clears it.
                System.Windows.MessageBox.Show(this, "動作モードがインストールとなっています。動作モードを変更してください。", "defaultError!", MessageBoxButton.OK, MessageBoxImage.Warning);
                modeCB.Focus();
                return false;
            }
            // インストール先が異常
            if (modeCB.SelectedIndex == (int)WorkMode.Update && !getTutuInfo())
            {
                // The install folder is only required in Update mode; in the other mode
                // modeCB_SelectionChanged hides its panel and this check skips it.
                System.Windows.MessageBox.Show(this, "インストール先が設定されていないか、指定したディレクトリにツツが見つかりません。\nインストール先を変更してください。", "defaultError!", MessageBoxButton.OK, MessageBoxImage.Warning);
                tutuDirIB.Focus();
                return false;
            }
            // キャッシュ格納先が異常
            if (!getCachInfo())
            {
                System.Windows.MessageBox.Show(this, "キャッシュ格納先が設定されていないか、指定したディレクトリにツツが見つかりません。\nキャッシュ格納先を変更してください。", "defaultError!", MessageBoxButton.OK, MessageBoxImage.Warning);
                cachDirIB.Focus();
                return false;
            }
            // ツール格納先が異常
            if (!getToolInfo())
            {
                System.Windows.MessageBox.Show(this, "ツール格納先が妥当な値を設定されていないか、指定したディレクトリにShiftJISとして認識できない名称のディレクトリがあります。\nツール格納先を変更してください。", "defaultError!", MessageBoxButton.OK, MessageBoxImage.Warning);
                toolDirIB.Focus();
                return false;
            }
            // 必要な実行環境が存在しない場合
            if (isModeInstall && !File.Exists(string.Format(@"{0}\Java\JRKEYS.DAT", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))))
            {
                System.Windows.MessageBox.Show(this, "OpenJDK実行環境ディレクトリが見つかりません。\nディレクトリ名を確認して実行してください。", "defaultError!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!isModeInstall && !File.Exists(string.Format(@"{0}\Exe\unpak.exe", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))))
            {
                System.Windows.MessageBox.Show(this, "unpak実行環境ディレクトリが見つかりません。\nディレクトリ名を確認して実行してください。", "defaultError!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // True means only that the form inputs look valid; the stock lookup and command-file
            // checks happen later on the worker thread.
            return true;
        }

        /// <summary>
        /// 設定ファイルから保管ディレクトリを取得する
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        protected bool getStockInfo(BackgroundWorker worker)
        {
            // Reads the stock list from the [Tutu] section of tutu.ini in the cache folder, so
            // cachDirS must already be set by startWork. GetPrivateProfileString returns the
            // number of characters copied, so with an empty default 0 means the key is absent or
            // empty. Values longer than the 1024-character buffer are cut short.
            StringBuilder buf = new StringBuilder(1024);
            if (GetPrivateProfileString("Tutu", "stock", string.Empty, buf, (uint)buf.Capacity, string.Format(@"{0}\tutu.ini", cachDirS)) <= 0)
            {
                worker.ReportProgress(0, "設定ファイルから保管場所を取得できませんでした。" + Environment.NewLine);
                return false;
            }
            // Entries are separated by semicolons. Each is trimmed, stripped of one trailing
            // backslash and lowercased, and the first one holding tutu.jar wins. For example,
            // "C:\Keep\ ; D:\Other" is tried as c:\keep, then d:\other.
            string[] dirs = Regex.Split(buf.ToString(), ";");
            foreach (string dir in dirs)
            {
                string stockDir = (dir.Trim().EndsWith(@"\") ? dir.Trim().Substring(0, dir.Trim().Length - 1) : dir.Trim()).ToLower();
                if (File.Exists(stockDir + @"\tutu.jar"))
                {
                    stockDirS = stockDir;
                    // poolDirS is set here and nowhere else, so $pool in the command file and the
                    // stock value written by writeIniInfo both depend on this method having
                    // succeeded.
                    poolDirS = toolDirS + @"\pool";
                    return true;
                }
            }
            worker.ReportProgress(0, "保管場所が見つかりませんでした。" + Environment.NewLine);
            return false;
        }

        /// <summary>
        /// コマンドファイルを読み込む
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        protected bool loadCommandFile(BackgroundWorker worker)
        {
            // Parses the command file into commands and returns false if any line is malformed or
            // fails validation. Every line is still scanned, so all problems are reported in one
            // pass.
            Boolean result = true;
            String[] items = null;
            worker.ReportProgress(0, "コマンドファイルを読み込みます..." + Environment.NewLine);
            // getStockInfo must come first because the $stock and $pool placeholders need
            // stockDirS and poolDirS; a failed lookup stops before any line is read.
            if (!getStockInfo(worker)) return false;
            // A file named update.txt or install.txt beside the executable takes precedence, and
            // the embedded resource of the same name is used only when that file is absent. The
            // name follows workMode, the combo index, not isModeInstall.
            string cmdFilePath = string.Format(@"{0}\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), workMode == WorkMode.Update ? "update.txt" : "install.txt");
            if (File.Exists(cmdFilePath))
            {
                items = readTextFile(cmdFilePath);
            }
            else
            {
                items = getResTextFile(string.Format("talnenix.EasyTutu.Res.{0}", workMode == WorkMode.Update ? "update.txt" : "install.txt"));
            }
            // Both readers return null on any failure, including a missing embedded resource, and
            // that case ends up here.
            if (items == null)
            {
                worker.ReportProgress(0, string.Format("{0}が読み込めませんでした。処理を終了します。", File.Exists(cmdFilePath) ? cmdFilePath : "コマンドファイル") + Environment.NewLine);
                return false;
            }
            ArrayList fileList = new ArrayList(items.GetLength(0));
            foreach (String readItem in items)
            {
                // Lines are lowercased before anything else, so command names and $ placeholders
                // match in any case, while the folder paths substituted afterwards keep the case
                // they had in the boxes. A // anywhere in a line cuts off the rest of it.
                String cmdItem = readItem.Trim().ToLower(); // コマンドを小文字に統一
                // コメント行を読み飛ばす
                if (cmdItem.StartsWith("//")) continue;
                // 行末のコメントを取り除く
                if (cmdItem.Contains("//"))
                {
                    cmdItem = cmdItem.Substring(0, cmdItem.IndexOf("//")).Trim();
                }
                // Blank lines, and lines that held only a trailing comment, are dropped here.
                if (cmdItem.Length == 0) continue;
                // エラー発生時に処理を中止する
                if (cmdItem == @"top")
                {
                    // top and false are kept in the list rather than consumed, because
                    // executeCommands and extractArchives replay them to switch errorMode at the
                    // same points. Here they also decide whether the existence checks below run,
                    // since those apply only while errorMode is Abort, which startWork sets before
                    // each run.
                    errorMode = ErrorMode.Abort;
                    fileList.Add(cmdItem);
                    continue;
                }
                // エラー発生時も処理を続行する
                else if (cmdItem == @"false")
                {
                    errorMode = ErrorMode.Continue;
                    fileList.Add(cmdItem);
                    continue;
                }
                // 入力フォームに入力した情報を基に値を補完する
                cmdItem = cmdItem.Replace(@"$tutu", tutuDirS);
                // Placeholders, $tutu included on the line above, are replaced as plain text by
                // the slash-free folder paths. For example, with toolDirS D:\Tools and stockDirS
                // c:\keep, the line cpy<tab>$stock\data<tab>$tool\data becomes
                // cpy<tab>c:\keep\data<tab>D:\Tools\data before it is split on tabs.
                cmdItem = cmdItem.Replace(@"$shopcache", cachDirS);
                cmdItem = cmdItem.Replace(@"$tool", toolDirS);
                cmdItem = cmdItem.Replace(@"$stock", stockDirS);
                cmdItem = cmdItem.Replace(@"$pool", poolDirS);
                // コマンドファイルの記録項目に妥当でない項目があればエラーとする
                String[] cmds = Regex.Split(cmdItem, @"\t");
                // 項目数2 Alphaコマンドの場合
                if (cmds.GetLength(0) == 2 && cmds[0] == @"alpha")
                {
                    // Each form is recognised by its first field and its exact field count; an
                    // alpha line carries one folder to create, so only its characters are checked,
                    // since the folder need not exist yet.
                    if (!checkSJIS(cmds[1]))
                    {
                        worker.ReportProgress(0, string.Format(@"認識されない文字列が含まれています。""{0}""", cmds[1]) + Environment.NewLine);
                        result = false;
                    }
                    fileList.Add(cmdItem);
                }
                // 項目数3 コピーコマンドの場合
                else if (cmds.GetLength(0) == 3 && (cmds[0] == @"get" || cmds[0] == @"cpy" || cmds[0] == @"rep"))
                {
                    if (!checkSJIS(cmds[1]))
                    {
                        worker.ReportProgress(0, string.Format(@"認識されない文字列が含まれています。""{0}""", cmds[1]) + Environment.NewLine);
                        result = false;
                    }
                    if (!checkSJIS(cmds[2]))
                    {
                        worker.ReportProgress(0, string.Format(@"認識されない文字列が含まれています。""{0}""", cmds[2]) + Environment.NewLine);
                        result = false;
                    }
                    // In Abort mode the source must already exist: a folder for get and cpy, a
                    // single file for rep. Destinations are not checked because the copy steps
                    // create them.
                    if (errorMode == ErrorMode.Abort)
                    {
                        if (cmds[0] != @"rep" && !Directory.Exists(cmds[1]))
                        {
                            worker.ReportProgress(0, string.Format(@"ティアシートを格納するディレクトリ""{0}""が参照できません。", cmds[1]) + Environment.NewLine);
                            result = false;
                        }
                        else if (cmds[0] == @"rep" && !File.Exists(cmds[1]))
                        {
                            worker.ReportProgress(0, string.Format(@"ファイル""{0}""が参照できません。", cmds[1]) + Environment.NewLine);
                            result = false;
                        }
                    }
                    fileList.Add(cmdItem);
                }
                // 項目数3 Getshopコマンドの場合
                else if (cmds.GetLength(0) == 3 && cmds[0] == @"getshop")
                {
                    // getshop's first field names an archive relative to the executable's folder,
                    // so only the destination field is character-checked. The archive is looked
                    // for only in Abort mode.
                    if (!checkSJIS(cmds[2]))
                    {
                        worker.ReportProgress(0, string.Format(@"認識されない文字列が含まれています。""{0}""", cmds[2]) + Environment.NewLine);
                        result = false;
                    }
                    // 展開するアーカイブの存在チェック
                    if (errorMode == ErrorMode.Abort && !File.Exists(string.Format(@"{0}\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), cmds[1])))
                    {
                        worker.ReportProgress(0, string.Format(@"アーカイブ""{0}""が見つかりません。", cmds[1]) + Environment.NewLine);
                        result = false;
                    }
                    fileList.Add(cmdItem);
                }
                else if (cmds.GetLength(0) == 3 && cmds[0] == @"\\items\\")
                {
                    // The first field is a folder plus a file pattern; for example, c:\src\*.dat
                    // splits into c:\src and *.dat, and only the folder part is character-checked.
                    // In Abort mode at least one matching file must already exist.
                    if (!checkSJIS(Path.GetDirectoryName(cmds[1])))
                    {
                        worker.ReportProgress(0, string.Format(@"認識されない文字列が含まれています。""{0}""", cmds[1]) + Environment.NewLine);
                        result = false;
                    }
                    if (!checkSJIS(cmds[2]))
                    {
                        worker.ReportProgress(0, string.Format(@"認識されない文字列が含まれています。""{0}""", cmds[2]) + Environment.NewLine);
                        result = false;
                    }
                    if (errorMode == ErrorMode.Abort && Directory.GetFiles(Path.GetDirectoryName(cmds[1]), Path.GetFileName(cmds[1])).GetLength(0) == 0)
                    {
                        worker.ReportProgress(0, string.Format(@"ディレクトリ""{0}""に参照可能なファイルが見つかりません。", cmds[1]) + Environment.NewLine);
                        result = false;
                    }
                    fileList.Add(cmdItem);
                }
                // 上記以外の場合はエラー
                else
                {
                    // Unrecognised lines are reported and not added. Because result becomes false,
                    // tExec_DoWork stops after parsing and runs none of the later steps.
                    worker.ReportProgress(0, string.Format("指定のファイル:{0}は想定されている書式を満たしていません。処理を中止します。項目:\"{1}\"", cmdFilePath, cmdItem) + Environment.NewLine);
                    result = false;
                }
            }
            // commands keeps only accepted lines, top and false included, so a list made only of
            // those markers still counts as non-empty here.
            commands = (String[])fileList.ToArray(typeof(String));
            if (commands.GetLength(0) == 0)
            {
                worker.ReportProgress(0, "コマンドファイルに参照可能な項目がありませんでした。処理を中止します。" + Environment.NewLine);
                result = false;
            }
            if (result) worker.ReportProgress(0, "完了" + Environment.NewLine);
            return result;
        }

        /// <summary>
        /// テキストファイルを行単位で読み込む
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        protected string[] readTextFile(string path)
        {
            // StreamReader opened on a path detects a byte-order mark and otherwise reads UTF-8.
            // The text is split on CRLF only, so each command line must end with CRLF to be seen
            // as its own line. Any exception while opening or reading yields null.
            string[] lines = null;
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(path);
                lines = Regex.Split(reader.ReadToEnd(), "\r\n");
            }
            catch
            {
                return null;
            }
            finally
            {
                if (reader != null) reader.Close();
            }
            return lines;
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        protected bool executeCommands(BackgroundWorker worker)
        {
            // Runs every accepted command in file order, replaying top and false to switch
            // errorMode. errorMode starts wherever the last marker seen by loadCommandFile left
            // it, not at Abort. In Abort mode the first failure returns false; in Continue mode
            // failures are only logged and the method still returns true.
            bool result = true;
            foreach (string command in commands)
            {
                if (worker.CancellationPending) return false;
                if (command == @"top")
                {
                    errorMode = ErrorMode.Abort;
                    continue;
                }
                if (command == @"false")
                {
                    errorMode = ErrorMode.Continue;
                    continue;
                }
                // Field counts were checked in loadCommandFile, so indexing cmds[1] and cmds[2]
                // here relies on the list having come from that method.
                String[] cmds = Regex.Split(command, @"\t");
                switch (cmds[0])
                {
                    case @"alpha":
                        // ディレクトリ作成
                        result = true;
                        worker.ReportProgress(0, string.Format(@"ディレクトリ""{0}""を作成します...", cmds[1]));
                        try
                        {
                            Directory.CreateDirectory(cmds[1]);
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            worker.ReportProgress(0, string.Format("失敗：{0}", ex.Message) + Environment.NewLine);
                            if (errorMode == ErrorMode.Abort) return false;
                        }
                        if (result) worker.ReportProgress(0, "完了" + Environment.NewLine);
                        break;
                    // get copies the whole tree including subfolders, cpy copies only the files
                    // directly in the source folder, and both overwrite existing files.
                    case @"get":
                        // サブディレクトリを含めてコピー
                        if (!copyDirectory(worker, cmds[1], cmds[2], "*", SearchOption.AllDirectories) && errorMode == ErrorMode.Abort) return false;
                        break;
                    case @"cpy":
                        // 直下のファイルのみコピー
                        if (!copyDirectory(worker, cmds[1], cmds[2], "*", SearchOption.TopDirectoryOnly) && errorMode == ErrorMode.Abort) return false;
                        break;
                    case @"rep":
                        // ファイル単体のコピー
                        result = true;
                        worker.ReportProgress(0, string.Format(@"ファイル""{0}""を""{1}""にコピーします...", cmds[1], cmds[2]));
                        try
                        {
                            // cmds[2] is a full file path, not a folder, so its parent folder is
                            // created before the overwriting copy.
                            if (!Directory.Exists(Path.GetDirectoryName(cmds[2]))) Directory.CreateDirectory(Path.GetDirectoryName(cmds[2]));
                            File.Copy(cmds[1], cmds[2], true);
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            worker.ReportProgress(0, string.Format("失敗：{0}", ex.Message) + Environment.NewLine);
                            if (errorMode == ErrorMode.Abort) return false;
                        }
                        if (result) worker.ReportProgress(0, "完了" + Environment.NewLine);
                        break;
                    case @"\\items\\":
                        // ワイルドカード指定のファイルをコピー
                        if (!copyFiles(worker, Path.GetDirectoryName(cmds[1]), cmds[2], Path.GetFileName(cmds[1])) && errorMode == ErrorMode.Abort) return false;
                        break;
                    // getshop lines are left to extractArchives, which runs after writeIniInfo, so
                    // every copy in this pass finishes before any archive is extracted.
                    case @"getshop":
                        // アーカイブの展開は別処理で行う
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// ディレクトリの内容をコピーする
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="srcDir"></param>
        /// <param name="dstDir"></param>
        /// <param name="pattern"></param>
        /// <param name="option"></param>
        /// <returns></returns>
        protected bool copyDirectory(BackgroundWorker worker, string srcDir, string dstDir, string pattern, SearchOption option)
        {
            // Both paths are given a trailing backslash so that the relative part of each found
            // path is the text after srcDir. For example, srcDir C:\a, file C:\a\b\c.txt and
            // dstDir D:\x give D:\x\b\c.txt. The first failure returns false and leaves files
            // already copied in place.
            if (srcDir.Trim().Length == 0 || dstDir.Trim().Length == 0 || !Directory.Exists(srcDir))
            {
                worker.ReportProgress(0, "コピー元またはコピー先のディレクトリが正しくありません。" + Environment.NewLine);
                return false;
            }
            srcDir = srcDir.Trim() + (srcDir.Trim().EndsWith(@"\") ? string.Empty : @"\");
            dstDir = dstDir.Trim() + (dstDir.Trim().EndsWith(@"\") ? string.Empty : @"\");
            worker.ReportProgress(0, string.Format(@"""{0}""を""{1}""へコピーします({2})...", srcDir, dstDir, option == SearchOption.AllDirectories ? "サブディレクトリを含む" : "直下のみ"));
            // For recursive copies the folder tree is created first, so empty source folders also
            // appear in the destination; the GetFiles pass alone would skip them.
            if (option == SearchOption.AllDirectories)
            {
                string[] dirs = Directory.GetDirectories(srcDir, "*", option);
                foreach (string dir in dirs)
                {
                    // The Substring relies on GetDirectories and GetFiles returning paths that
                    // begin with srcDir exactly as it was passed, trailing backslash included.
                    string newDir = dstDir + dir.Substring(srcDir.Length);
                    try
                    {
                        Directory.CreateDirectory(newDir);
                    }
                    catch (Exception ex)
                    {
                        worker.ReportProgress(0, string.Format(@"ディレクトリ""{0}""の作成に失敗しました：{1}", newDir, ex.Message) + Environment.NewLine);
                        return false;
                    }
                }
            }
            // The per-file folder check below still matters for top-level copies, where dstDir
            // itself may not exist yet.
            string[] files = Directory.GetFiles(srcDir, pattern, option);
            foreach (string file in files)
            {
                string newFile = dstDir + file.Substring(srcDir.Length);
                string newFileDir = Path.GetDirectoryName(newFile);
                try
                {
                    if (!Directory.Exists(newFileDir)) Directory.CreateDirectory(newFileDir);
                    File.Copy(file, newFile, true);
                }
                catch (Exception ex)
                {
                    worker.ReportProgress(0, string.Format(@"ファイル""{0}""のコピーに失敗しました：{1}", newFile, ex.Message) + Environment.NewLine);
                    return false;
                }
            }
            worker.ReportProgress(0, "完了" + Environment.NewLine);
            return true;
        }

        /// <summary>
        /// 指定パターンのファイルをコピーする
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="srcDir"></param>
        /// <param name="dstDir"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        protected bool copyFiles(BackgroundWorker worker, string srcDir, string dstDir, string pattern)
        {
            // Copies only the top-level files of srcDir that match pattern, placing them directly
            // in dstDir with overwrite. The first file that fails stops the loop and returns
            // false.
            if (srcDir.Trim().Length == 0 || dstDir.Trim().Length == 0 || !Directory.Exists(srcDir))
            {
                worker.ReportProgress(0, "コピー元またはコピー先のディレクトリが正しくありません。" + Environment.NewLine);
                return false;
            }
            srcDir = srcDir.Trim() + (srcDir.Trim().EndsWith(@"\") ? string.Empty : @"\");
            dstDir = dstDir.Trim() + (dstDir.Trim().EndsWith(@"\") ? string.Empty : @"\");
            worker.ReportProgress(0, string.Format(@"""{0}""から""{1}""を""{2}""へコピーします..." + Environment.NewLine, srcDir, pattern, dstDir));
            string[] files = Directory.GetFiles(srcDir, pattern, SearchOption.TopDirectoryOnly);
            foreach (string file in files)
            {
                string newFile = dstDir + Path.GetFileName(file);
                worker.ReportProgress(0, string.Format(@"ファイル""{0}""を""{1}""にコピーします...", file, newFile));
                try
                {
                    if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);
                    File.Copy(file, newFile, true);
                }
                catch (Exception ex)
                {
                    worker.ReportProgress(0, string.Format(@"ファイル""{0}""のコピーに失敗しました：{1}", newFile, ex.Message) + Environment.NewLine);
                    return false;
                }
            }
            worker.ReportProgress(0, "完了" + Environment.NewLine);
            return true;
        }

        /// <summary>
        /// 設定ファイルにディレクトリ情報を書き込む
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        protected bool writeIniInfo(BackgroundWorker worker)
        {
            // Writes the tool key, with its trailing backslash restored, into tutu.ini inside the
            // tool folder. In Update mode it also points the stock key at poolDirS.
            // WritePrivateProfileString creates the file when it is missing and returns 0 on
            // failure.
            worker.ReportProgress(0, string.Format(@"設定ファイル""{0}\tutu.ini""を更新します...", toolDirS));
            if (WritePrivateProfileString("Tutu", "tool", string.Format(@"{0}\", toolDirS), string.Format(@"{0}\tutu.ini", toolDirS)) == 0)
            {
                worker.ReportProgress(0, string.Format(@"設定ファイル""{0}\tutu.ini""への書き込みに失敗しました。", toolDirS) + Environment.NewLine);
                return false;
            }
            if (workMode == WorkMode.Update && WritePrivateProfileString("Tutu", "stock", string.Format(@"{0}\", poolDirS), string.Format(@"{0}\tutu.ini", toolDirS)) == 0)
            {
                worker.ReportProgress(0, string.Format(@"設定ファイル""{0}\tutu.ini""への保管場所の書き込みに失敗しました。", toolDirS) + Environment.NewLine);
                return false;
            }
            worker.ReportProgress(0, "完了" + Environment.NewLine);
            return true;
        }

        /// <summary>
        /// アーカイブを展開する
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        protected bool extractArchives(BackgroundWorker worker)
        {
            // 7z.dll is loaded from the same subfolder that checkTakeinInfo required for the
            // package type. Like executeCommands, this pass replays top and false, so getshop
            // lines after a marker follow it.
            SevenZipBase.SetLibraryPath(string.Format(@"{0}\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), isModeInstall ? @"Java\7z.dll" : @"Exe\7z.dll"));
            foreach (string command in commands)
            {
                if (worker.CancellationPending) return false;
                if (command == @"top")
                {
                    errorMode = ErrorMode.Abort;
                }
                else if (command == @"false")
                {
                    errorMode = ErrorMode.Continue;
                }
                else
                {
                    String[] cmds = Regex.Split(command, @"\t");
                    if (cmds[0] == @"getshop")
                    {
                        // Archive names are relative to the executable's folder; an archive that
                        // is missing is skipped without any message, whatever errorMode is.
                        string archive = string.Format(@"{0}\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), cmds[1]);
                        if (File.Exists(archive))
                        {
                            bool result = true;
                            // extractPercent is reset so that extractor_Extracting counts its
                            // 5-point steps from zero for each archive.
                            extractPercent = 0;
                            worker.ReportProgress(0, string.Format(@"""{0}""を""{1}""に展開します", cmds[1], cmds[2]));
                            SevenZipExtractor extractor = new SevenZipExtractor(archive);
                            extractor.PreserveDirectoryStructure = true;
                            // The extractor is disposed by the ExtractionFinished handler, not in
                            // this method.
                            extractor.Extracting += new EventHandler<ProgressEventArgs>(extractor_Extracting);
                            extractor.ExtractionFinished += new EventHandler<EventArgs>(extractor_ExtractionFinished);
                            try
                            {
                                // ExtractArchive runs synchronously on the worker thread, so a
                                // cancel request takes effect only after the current archive
                                // finishes.
                                extractor.ExtractArchive(cmds[2]);
                            }
                            catch (Exception ex)
                            {
                                result = false;
                                worker.ReportProgress(0, string.Format("展開に失敗しました：{0}", ex.Message) + Environment.NewLine);
                                if (errorMode == ErrorMode.Abort) return false;
                            }
                            if (result) worker.ReportProgress(0, "完了" + Environment.NewLine);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// tutu.jarに修正パッチを適用する
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        protected bool applyPatchToJar(BackgroundWorker worker)
        {
            // Picks the patch set by the copied jar's exact length: the first of getCachInfo's two
            // accepted counts selects originalPatches, any other length updatedPatches. Each patch
            // overwrites its Data bytes at Offset from the start of the file. FileMode.Open never
            // creates or truncates the jar. The length is read outside the try, so a missing jar
            // ends the worker with an Error rather than a logged failure.
            FileStream fs = null;
            BinaryWriter bw = null;
            worker.ReportProgress(0, string.Format(@"""{0}\tutu.jar""に修正パッチを適用します...", toolDirS));
            FileInfo jarInfo = new FileInfo(string.Format(@"{0}\tutu.jar", toolDirS));
            PatchData[] patches = jarInfo.Length == 7417902 ? originalPatches : updatedPatches;
            try
            {
                fs = new FileStream(string.Format(@"{0}\tutu.jar", toolDirS), FileMode.Open, FileAccess.Write);
                bw = new BinaryWriter(fs);
                for (int i = 0; i < patches.GetLength(0); i++)
                {
                    bw.Seek(patches[i].Offset, SeekOrigin.Begin);
                    bw.Write(patches[i].Data);
                }
            }
            catch (Exception ex)
            {
                worker.ReportProgress(0, string.Format("修正パッチの適用に失敗しました：{0}", ex.Message) + Environment.NewLine);
                return false;
            }
            finally
            {
                // Closing the BinaryWriter also closes the FileStream it wraps.
                if (bw != null) bw.Close();
            }
            worker.ReportProgress(0, "完了" + Environment.NewLine);
            return true;
        }

        /// <summary>
        /// 関連ファイルをコピーする
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        protected bool copyLicenseFiles(BackgroundWorker worker)
        {
            // Copies license.txt and readme.txt from the pool subfolder up into the tool folder,
            // overwriting. tExec_DoWork ignores the return value, so a failure here is logged but
            // the run still counts as successful.
            worker.ReportProgress(0, "関連ファイルをコピーします...");
            try
            {
                File.Copy(string.Format(@"{0}\pool\license.txt", toolDirS), string.Format(@"{0}\license.txt", toolDirS), true);
                File.Copy(string.Format(@"{0}\pool\readme.txt", toolDirS), string.Format(@"{0}\readme.txt", toolDirS), true);
            }
            catch (Exception ex)
            {
                worker.ReportProgress(0, string.Format("関連ファイルのコピーに失敗しました：{0}", ex.Message) + Environment.NewLine);
                return false;
            }
            worker.ReportProgress(0, "完了" + Environment.NewLine);
            return true;
        }

        /// <summary>
        /// 操作環境を初期化し非同期処理を開始する
        /// </summary>
        protected void startWork()
        {
            // Captures the combo index into workMode and freezes the three trimmed folder paths
            // into fields, minus one trailing backslash, so the worker thread never has to read
            // controls. Later code always joins with an explicit backslash; for example, D:\Tools\
            // becomes D:\Tools and the log is written to D:\Tools\log.txt.
            workMode = (WorkMode)modeCB.SelectedIndex;

            // 操作環境を初期化
            tutuDirS = tutuDirIB.Text.Trim().EndsWith(@"\") ? tutuDirIB.Text.Trim().Substring(0, tutuDirIB.Text.Trim().Length - 1) : tutuDirIB.Text.Trim();
            cachDirS = cachDirIB.Text.Trim().EndsWith(@"\") ? cachDirIB.Text.Trim().Substring(0, cachDirIB.Text.Trim().Length - 1) : cachDirIB.Text.Trim();
            toolDirS = toolDirIB.Text.Trim().EndsWith(@"\") ? toolDirIB.Text.Trim().Substring(0, toolDirIB.Text.Trim().Length - 1) : toolDirIB.Text.Trim();
            // The header is appended to the log box without clearing it, so runs repeated after a
            // cancel or failure pile up in the same box, and the whole box is what
            // tExec_WorkCompleted saves.
            richTextBox1.Background = (Brush)new BrushConverter().ConvertFrom("#D4FAFA");
            richTextBox1.AppendText(string.Format(@"//---------------------------------------------------------------------------------------------" + Environment.NewLine + @"プログラム実行日時：{0}" + Environment.NewLine, DateTime.Now.ToString(@"yyyy年M月d日　H時m分s秒"), WindowsIdentity.GetCurrent().Name, modeCB.Text));
            richTextBox1.AppendText(string.Format(@"動作モード      ：ツツ{0}作業" + Environment.NewLine, isModeInstall ? @"起動" : @"終了"));
            if (modeCB.SelectedIndex == (int)WorkMode.Update) richTextBox1.AppendText(string.Format(@"インストール先    ：{0}" + Environment.NewLine, tutuDirS));
            richTextBox1.AppendText(string.Format(@"キャッシュ格納先：{0}" + Environment.NewLine, cachDirS));
            richTextBox1.AppendText(string.Format(@"作業用ツール格納先：{0}" + Environment.NewLine, toolDirS));
            // errorMode is reset to Abort for every run, so loadCommandFile's existence checks
            // apply until the file's first false line.
            errorMode = ErrorMode.Abort;
            // The checkbox is read here on the UI thread; copyLicenseFiles later runs only in
            // Update mode and only when this was checked.
            isCopyLicense = licenseCB.IsChecked == true;

            // リソースからコマンド説明ファイルを展開
            String cmdInfoTxt = string.Format(@"{0}\{1}", cachDirS, "_cmd.txt");
            // The command description resource is written into the cache folder only when no file
            // of that name exists yet, and a failed write is ignored.
            if (!File.Exists(cmdInfoTxt)) writeResFile("talnenix.EasyTutu.Res.cmd.txt", cmdInfoTxt);

            // 非同期処理作業を開始
            tExec = new BackgroundWorker();
            // A new worker is created for each run, so handlers from an earlier run are never
            // attached to it. Start is disabled and Abort enabled until tExec_WorkCompleted
            // reverses both, which keeps a second run from overlapping the first.
            tExec.WorkerReportsProgress = true;
            tExec.WorkerSupportsCancellation = true;
            tExec.DoWork += new DoWorkEventHandler(tExec_DoWork);
            tExec.ProgressChanged += new ProgressChangedEventHandler(tExec_ProgressChanged);
            tExec.RunWorkerCompleted += new RunWorkerCompletedEventHandler(tExec_WorkCompleted);
            startVerUp.IsEnabled = false;
            abortForm.IsEnabled = true;
            tExec.RunWorkerAsync();
        }

        /// <summary>
        /// リソースをファイルに書き出す
        /// </summary>
        /// <param name="resName"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        internal bool writeResFile(string resName, string path)
        {
            // Streams the named embedded resource to path in 8 KB blocks.
            // GetManifestResourceStream returns null for an unknown name, and any exception while
            // writing, including the one that null causes, makes the method return false.
            Stream outStream = null;
            Assembly assembly = this.GetType().Assembly;
            Stream resStream = assembly.GetManifestResourceStream(resName);
            int readSize;
            byte[] buf = new byte[8192];
            try
            {
                outStream = File.OpenWrite(path);
                while ((readSize = resStream.Read(buf, 0, buf.Length)) > 0)
                {
                    outStream.Write(buf, 0, readSize);
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                if (outStream != null) outStream.Close();
                if (resStream != null) resStream.Close();
            }
            return true;
        }

        /// <summary>
        /// リソースのテキストを行単位で読み込む
        /// </summary>
        /// <param name="resName"></param>
        /// <returns></returns>
        internal string[] getResTextFile(string resName)
        {
            // Reads an embedded text resource and splits it on CRLF like readTextFile. A missing
            // resource gives a null stream, which the StreamReader constructor rejects, so the
            // method returns null.
            string[] lines = null;
            StreamReader reader = null;
            Assembly assembly = this.GetType().Assembly;
            Stream resStream = assembly.GetManifestResourceStream(resName);
            try
            {
                reader = new StreamReader(resStream);
                lines = Regex.Split(reader.ReadToEnd(), "\r\n");
            }
            catch
            {
                return null;
            }
            finally
            {
                if (resStream != null) resStream.Close();
            }
            return lines;
        }
        #endregion
        #region イベントハンドラ定義
        /// <summary>
        /// ウィンドウのサイズ変更時にポップアップを閉じる
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Closes the tool-folder hint popup that toolDirIB_GotFocus opens.
            popup1.IsOpen = false;
        }

        /// <summary>
        /// インストール先指定フォルダ参照ボタン押下時フォルダダイアログを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tutuDirDBoxBtn_Click(object sender, RoutedEventArgs e)
        {
            // On OK folderRef returns a backslash-terminated path, so the file names are appended
            // directly. The box is cleared when neither tutu.jar nor Tutu.exe is found there, and
            // the change recolours it through TextChanged.
            string tutuDir = folderRef("インストール先", tutuDirIB.Text.Trim());
            tutuDirIB.Text = File.Exists(string.Format(@"{0}tutu.jar", tutuDir)) || File.Exists(string.Format(@"{0}Tutu.exe", tutuDir)) ? tutuDir : string.Empty;
        }

        /// <summary>
        /// キャッシュ格納先指定フォルダ参照ボタン押下時フォルダダイアログを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cachDirDBoxBtn_Click(object sender, RoutedEventArgs e)
        {
            // Works like the install picker but keeps the folder only when tutu.jar is present;
            // the size and extra-file checks come from getCachInfo.
            string cachDir = folderRef("キャッシュ", cachDirIB.Text.Trim());
            cachDirIB.Text = File.Exists(string.Format(@"{0}tutu.jar", cachDir)) ? cachDir : string.Empty;
        }

        /// <summary>
        /// 作業時使用ツール入力フォームにフォーカスが移ったらポップアップを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolDirIB_GotFocus(object sender, RoutedEventArgs e)
        {
            popup1.IsOpen = true;
        }
        
        /// <summary>
        /// 作業時使用ツール格納先指定フォルダ参照ボタン押下時フォルダダイアログを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolDirDBoxBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other pickers, this one keeps any chosen folder. A folder that already
            // holds files only triggers an information message, while checkInputInfo marks the box
            // invalid because getToolInfo requires no files. Focus returns to the box, which
            // reopens the hint popup.
            string toolDir = folderRef("作業時使用ツール", toolDirIB.Text.Trim());
            toolDirIB.Text = toolDir;
            checkInputInfo();
            toolDirIB.Focus();

            if (toolDir.Length > 0)
            {
                if (checkSJIS(toolDir) && Directory.Exists(toolDir) && Directory.GetFiles(toolDir).Length > 0)
                {
                    System.Windows.MessageBox.Show(this, "選択したディレクトリにファイルがあります。可能な様であれば空の場所を指定してください。" + Environment.NewLine +
                        "ミスが無いか確認しましょう。", "作業時使用ツール確認", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// インストール先指定入力フォーム変更時にチェックが入る
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tutuDirIB_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkInputInfo();
        }

        /// <summary>
        /// キャッシュ格納先指定入力フォーム変更時にチェックが入る
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cachDirIB_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkInputInfo();
        }

        /// <summary>
        /// 作業時使用ツールフォルダ入力フォーム変更時にチェックが入る
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolDirIB_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkInputInfo();
        }

        /// <summary>
        /// 動作モードコンボボックス変更時に設定する値
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void modeCB_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedIndex -1, as set after a successful run, counts as not Update, so the
            // install panel and license option are hidden. In Update mode the install panel takes
            // grid row 1 and the tool panel row 2; otherwise the two swap rows.
            tutuDirSP.Visibility = modeCB.SelectedIndex == (int)WorkMode.Update ? Visibility.Visible : Visibility.Hidden;
            license.Visibility = modeCB.SelectedIndex == (int)WorkMode.Update ? Visibility.Visible : Visibility.Hidden;

            tutuDirSP.SetValue(Grid.RowProperty, modeCB.SelectedIndex == (int)WorkMode.Update ? 1 : 2);
            toolDirSP.SetValue(Grid.RowProperty, modeCB.SelectedIndex == (int)WorkMode.Update ? 2 : 1);
            // ツール格納先指定フォルダ名ラベル
            toolDirLB.Content = (modeCB.SelectedIndex == (int)WorkMode.Update ? @"キャッシュ格納先(Browsing\Cache)：" : @"キャッシュ格納先(Browsing\Cachebuilder.exe)");

            // 処理完了後に動作モードが変更された場合は初期状態に戻す
            if (isFinished)
            {
                // Reached only when the mode changes after a completed run: the tool folder, the
                // log and the start button label are reset, and clearing isFinished makes the
                // button start work again instead of closing the window.
                toolDirIB.Text = string.Empty;
                startVerUp.Content = "更新開始！";
                isFinished = false;
                richTextBox1.Document.Blocks.Clear();
                checkInputInfo();
            }
        }

        /// <summary>
        /// 実行開始ボタンがトリガとなるメインルーチン
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void startVerUp_Click(object sender, RoutedEventArgs e)
        {
            // 処理完了後はウィンドウを閉じる
            if (isFinished)
            {
                // After a successful run the start button's label reads 閉じる and a click closes the
                // window instead of starting again.
                Close();
                return;
            }

            // ユーザーの入力した操作内容をチェック
            if (!checkTakeinInfo()) return;

            startWork();
        }

        /// <summary>
        /// リンクをクリックしたらブラウザで開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Hands the link's URI to Process.Start, which opens it with the shell's default
            // handler.
            Process.Start(((System.Windows.Documents.Hyperlink)sender).NavigateUri.ToString());
        }

        /// <summary>
        /// 非同期処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tExec_DoWork(object sender, DoWorkEventArgs e)
        {
            // Result starts false, so an early return or a failed step reports failure; it is
            // overwritten only at the end. This runs on a thread-pool thread, so the steps it
            // calls use only the fields startWork filled and send all text through ReportProgress.
            e.Result = false;
            BackgroundWorker worker = (BackgroundWorker)sender;

            // Each step runs only if every earlier one succeeded: load, copy, settings file,
            // extraction, then, for update only, patch and related files. Cancellation is checked
            // only between steps, and a pending cancel marks the run as cancelled.
            bool result = loadCommandFile(worker);
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // Each step is gated by result, so after a failure the later steps are skipped, but
            // cancellation is still checked between them.
            if (result) result = executeCommands(worker);
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            if (result) result = writeIniInfo(worker);
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            if (result) result = extractArchives(worker);
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // Patching and the license copy happen only in Update mode, using the workMode
            // captured in startWork.
            if (result && workMode == WorkMode.Update) result = applyPatchToJar(worker);
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // copyLicenseFiles' return value is not assigned, so its outcome does not change
            // e.Result.
            if (result && workMode == WorkMode.Update && isCopyLicense) copyLicenseFiles(worker);
            e.Result = result;
            // A cancel requested during the last step still marks the run as cancelled, which
            // tExec_WorkCompleted checks before it reads Result.
            if (worker.CancellationPending) e.Cancel = true;
        }

        /// <summary>
        /// 非同期処理の実行状況を表示する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tExec_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread. Every ReportProgress call passes its text as UserState with
            // percentage 0, and messages sent without a newline leave the line open for the 完了 or
            // failure text that follows.
            richTextBox1.AppendText(e.UserState.ToString());
            richTextBox1.ScrollToEnd();
        }

        /// <summary>
        /// 非同期処理が終了したらメッセージを表示するルーチン
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tExec_WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancelled and Error must be tested before Result, because reading Result of a
            // cancelled or failed run throws.
            if (e.Cancelled)
            {
                richTextBox1.AppendText(Environment.NewLine + "中断されました" + Environment.NewLine);
                richTextBox1.ScrollToEnd();
            }
            else if (e.Error != null)
            {
                richTextBox1.AppendText(Environment.NewLine + string.Format("失敗：{0}", e.Error.Message) + Environment.NewLine);
                richTextBox1.ScrollToEnd();
            }
            else if ((bool)e.Result)
            {
                // Only success saves the log and switches the button to closing the window.
                // Cancelled and failed runs leave isFinished false, so the user can change the
                // inputs and start again.
                startVerUp.Content = "閉じる";
                // Clearing the mode raises modeCB_SelectionChanged at once, while isFinished is
                // still false, so its reset block does not run. Setting isFinished first would
                // clear the log and the button label straight away.
                modeCB.SelectedIndex = -1;
                isFinished = true;
                richTextBox1.AppendText(Environment.NewLine + "全ての処理が完了しました。" + Environment.NewLine);
                richTextBox1.ScrollToEnd();

                // 実行ログを保存
                System.Windows.Documents.TextRange range = null;
                FileStream fs = null;
                try
                {
                    // The whole log box is saved as plain text to log.txt in the tool folder,
                    // replacing any earlier log. Any failure is swallowed, so it cannot change the
                    // completed state.
                    range = new System.Windows.Documents.TextRange(richTextBox1.Document.ContentStart, richTextBox1.Document.ContentEnd);
                    fs = new FileStream(string.Format(@"{0}\log.txt", toolDirS), FileMode.Create);
                    range.Save(fs, System.Windows.DataFormats.Text);
                }
                catch
                {
                }
                finally
                {
                    if (fs != null) fs.Close();
                }
            }
            // Runs for every outcome, re-enabling Start and disabling Abort, which startWork had
            // toggled.
            startVerUp.IsEnabled = true;
            abortForm.IsEnabled = false;
        }

        /// <summary>
        /// 展開の進捗を5%ごとに表示する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void extractor_Extracting(object sender, ProgressEventArgs e)
        {
            // Emits a dot each time progress has risen at least 5 points since the last dot. For
            // example, reports of 3, 5, 7 and 11 give dots at 5 and 11, leaving extractPercent at
            // 11. The addition is done as int, so a byte value near 255 cannot wrap.
            if (e.PercentDone >= extractPercent + 5)
            {
                extractPercent = e.PercentDone;
                // Dots are sent only while the worker is still running.
                if (tExec.IsBusy) tExec.ReportProgress(0, ".");
            }
        }

        /// <summary>
        /// 展開が終了したら解放する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void extractor_ExtractionFinished(object sender, EventArgs e)
        {
            ((SevenZipExtractor)sender).Dispose();
        }

        /// <summary>
        /// キャンセルが押された時のタイミング
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void abortForm_Click(object sender, RoutedEventArgs e)
        {
            // CancelAsync only sets CancellationPending; a copy or extraction already under way
            // finishes, and the worker stops at its next check between commands or steps.
            if (tExec.IsBusy)
            {
                tExec.CancelAsync();
            }
        }
        #endregion
    }
}
