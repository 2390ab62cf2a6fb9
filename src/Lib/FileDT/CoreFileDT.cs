/*
 * Builds paths under a few fixed folders and moves whole files into and out of a CoreFileData
 * buffer. MakePath joins the working directory, its Assets folder, the Pictures folder or the user
 * application data folder with an optional name and extension, and reports whether the result
 * exists. Load, Save and LoadResource move a file or embedded resource between disk and FileData,
 * and catch only a missing file. The static helpers wait for a file to be free and copy files from
 * Assets into the application data folder without its version when the target is missing or older.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using BRANENO.Lib.File;

namespace BRANENO.Lib.FileDT
{
    public class CoreFileDT
    {
        /// <summary>
        /// The folders MakePath can resolve; only the first overload handles AppData and
        /// AppDataRoot.
        /// </summary>
        public enum LocationType
        {
            Exe = 0,
            Assets = 1,
            Picture = 2,
            AppData = 3,
            AppDataRoot = 4,
        }

        /// <summary>
        /// Filled by Load and LoadResource and written out by Save.
        /// </summary>
        public CoreFileData FileData = new CoreFileData();
        /// <summary>
        /// Path of the last file loaded or saved.
        /// </summary>
        public string Fullpath = "";

        /// <summary>
        /// フォルダパスを生成
        /// </summary>
        /// <param name="fullpath">生成されたフルパス</param>
        /// <param name="location">ロケーションタイプ</param>
        /// <returns>フォルダの有無</returns>
        public static bool MakePath(out string fullpath, LocationType location)
        {
            string path = "";

            switch (location)
            {
                //アプリケーションの実行ファイルのあるフォルダ
                case LocationType.Exe:
                    path = Environment.CurrentDirectory;
                    break;
                //実行ファイルのあるフォルダの下にあるアセットフォルダ
                case LocationType.Assets:
                    path = string.Format("{0}\\Assets", Environment.CurrentDirectory);
                    break;
                //マイピクチャフォルダ
                case LocationType.Picture:
                    path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    break;
                //ユーザーアプリケーションデーターフォルダ
                case LocationType.AppData:
                    path = Application.UserAppDataPath;
                    break;
                //ユーザーアプリケーションデーターのRoot、バージョンなし
                case LocationType.AppDataRoot:
                    path = Application.UserAppDataPath;
                    Assembly asmInfo = Assembly.GetExecutingAssembly(); // This app's assembly information
                    string wkVersion = string.Format("\\{0}", asmInfo.GetName().Version);
                    // Cuts the path just before the first backslash followed by the assembly
                    // version, giving a folder that does not change between versions; if that text
                    // is not found, the versioned path is kept.
                    int index = path.IndexOf(wkVersion, 0, StringComparison.OrdinalIgnoreCase);
                    if (index > 0)
                    {
                        path = path.Substring(0, index);
                    }
                    break;
            }

            fullpath = path;
            // Only reports whether the folder exists; nothing is created.
            return System.IO.Directory.Exists(fullpath);
        }

        /// <summary>
        /// フォルダパスを作成
        /// </summary>
        /// <param name="fullpath">生成されたフルパス</param>
        /// <param name="name">付加するフォルダ名</param>
        /// <param name="location">ロケーションタイプ</param>
        /// <returns>ファイルの有無</returns>
        public static bool MakePath(out string fullpath, string name, LocationType location)
        {
            string path = "";

            // Only Exe, Assets and Picture are handled; any other location leaves an empty path,
            // for which File.Exists is false.
            switch (location)
            {
                //アプリケーションの実行ファイルのあるフォルダ
                case LocationType.Exe:
                    path = string.Format("{0}\\{1}", Environment.CurrentDirectory, name);
                    break;
                //実行ファイルのあるフォルダの下にあるアセットフォルダ
                case LocationType.Assets:
                    path = string.Format("{0}\\Assets\\{1}", Environment.CurrentDirectory, name);
                    break;
                //マイピクチャフォルダ
                case LocationType.Picture:
                    path = string.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), name);
                    break;
            }

            fullpath = path;
            return System.IO.File.Exists(fullpath);
        }

        /// <summary>
        /// フォルダパスを作成
        /// </summary>
        /// <param name="fullpath">生成されたフルパス</param>
        /// <param name="name">付加するフォルダ名</param>
        /// <param name="ext">付加する拡張子名</param>
        /// <param name="location">ロケーションタイプ</param>
        /// <returns>ファイルの有無</returns>
        public static bool MakePath(out string fullpath, string name, string ext, LocationType location)
        {
            string path = "";

            // The extension is joined after a dot; the same three locations as above are handled.
            switch (location)
            {
                //アプリケーションの実行ファイルのあるフォルダ
                case LocationType.Exe:
                    path = string.Format("{0}\\{1}.{2}", Environment.CurrentDirectory, name, ext);
                    break;
                //実行ファイルのあるフォルダの下にあるアセットフォルダ
                case LocationType.Assets:
                    path = string.Format("{0}\\Assets\\{1}.{2}", Environment.CurrentDirectory, name, ext);
                    break;
                //マイピクチャフォルダ
                case LocationType.Picture:
                    path = string.Format("{0}\\{1}.{2}", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), name, ext);
                    break;
            }

            fullpath = path;
            return System.IO.File.Exists(fullpath);
        }

        /// <summary>
        /// ファイルデータロード
        /// </summary>
        public bool Load(string path)
        {
            try
            {
                // Only FileNotFoundException is caught, so other I/O errors reach the caller.
                FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read);

                // Alloc sets Size to the file length and grows Data, then a single Read call fills
                // it.
                FileData.Alloc((int)file.Length);
                file.Read(FileData.Data, 0, FileData.Size);
                file.Close();
                file = null;

                Fullpath = path;

                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// ファイルデータセーブ
        /// </summary>
        public bool Save(string path)
        {
            try
            {
                // Fullpath is recorded before opening, so it changes even if opening fails.
                Fullpath = string.Copy(path);
                // FileMode.Create replaces any existing file.
                FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write);
                file.Write(FileData.Data, 0, FileData.Size > 0 ? FileData.Size : FileData.Data.Length); // Size のないデータ(Set で組んだもの)はバッファ全体
                file.Close();

                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// リソースファイルデータロード
        /// </summary>
        public bool LoadResource(Assembly assembly, string path)
        {
            try
            {
                // A missing resource gives null; turning it into FileNotFoundException routes it
                // to the catch, which logs it and returns false.
                Stream stream = assembly.GetManifestResourceStream(path) ?? throw new FileNotFoundException(path);

                FileData.Alloc((int)stream.Length);
                stream.Read(FileData.Data, 0, FileData.Size);

                Fullpath = path;
                stream.Close();
                stream = null;

                return true;
            }
            catch (FileNotFoundException e)
            {
                Console.WriteLine(string.Format("LoadResource exception:{0}", e.Message));
                return false;
            }
        }


        /// <summary>
        /// ファイルがロック中でないかをチェック
        /// </summary>
        public static bool CheckEnableFile(string path)
        {
            Stream stream = null;

            // Up to ten tries, opening with FileShare.None, which fails while another handle is
            // open. Each failure waits one second, so a locked or missing file costs about ten
            // seconds before false.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    FileStream fs = System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    stream = fs;
                    if (fs != null)
                    {
                        break;
                    }
                }
                catch
                {
                    Thread.Sleep(1000);
                }
            }

            if (stream != null)
            {
                // The file was opened only as a test and is closed at once.
                stream.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// ファイルをコピー
        /// </summary>
        /// <param name="isNewerOnly">新しいファイルのみコピーする</param>
        public static void CopyAssetToUserFiles(string folderSrc, string folderDst, bool isNewerOnly = true)
        {
            try
            {
                string srcDir;
                if (folderSrc != null && folderSrc.Length > 0)
                    srcDir = string.Format("{0}\\Assets\\{1}", Environment.CurrentDirectory, folderSrc);
                else
                    srcDir = string.Format("{0}\\Assets", Environment.CurrentDirectory);

                string dstDir;
                // The destination is the application data folder without the version, plus
                // folderDst when given; MakePath's existence result is ignored because the folder
                // is created below.
                CoreFileDT.MakePath(out dstDir, LocationType.AppDataRoot);
                if (folderDst != null && folderDst.Length > 0)
                    dstDir = dstDir + "\\" + folderDst;

                //ファイルコピー先のディレクトリがなければ作成する
                if (System.IO.Directory.Exists(dstDir) == false)
                {
                    System.IO.Directory.CreateDirectory(dstDir);
                }

                // Only files directly in the source folder are copied; subfolders are not visited.
                string[] fileCopy = System.IO.Directory.GetFiles(srcDir);
                for (int i = 0; i < fileCopy.Length; i++)
                {
                    string fileSrc = fileCopy[i];
                    string fileDst = dstDir + "\\" + Path.GetFileName(fileSrc);

                    // With isNewerOnly false every file is copied; otherwise only destinations
                    // that are missing or older than the source are overwritten.
                    if ((!isNewerOnly) || (!System.IO.File.Exists(fileDst)) || System.IO.File.GetLastWriteTime(fileDst) < System.IO.File.GetLastWriteTime(fileSrc))
                    {
                        System.IO.File.Copy(fileSrc, fileDst, true);
                    }
                }
            }
            catch (System.IO.IOException ee)
            {
                // IOException, which includes a missing source folder, is logged and swallowed;
                // other exceptions propagate.
                Console.WriteLine(ee.Message);
            }
        }

        /// <summary>
        /// Reports whether filename under Assets, or Assets\folderSrc, needs copying into the
        /// application data folder, and copies it only when isDoCopy is set.
        /// </summary>
        public static bool CheckAssetToUserFiles(string folderSrc, string folderDst, string filename, bool isDoCopy)
        {
            try
            {

                bool isCopyNeeded = false;


                string srcDir = string.Format("{0}\\Assets", Environment.CurrentDirectory);
                if (folderSrc != null && folderSrc.Length > 0)
                    srcDir = srcDir + "\\" + folderSrc;

                string dstDir;
                CoreFileDT.MakePath(out dstDir, LocationType.AppDataRoot);
                // The destination folder is checked and created only when folderDst is given;
                // creating it forces a copy.
                if (folderDst != null && folderDst.Length > 0)
                {
                    dstDir = dstDir + "\\" + folderDst;

                    //ファイルコピー先のディレクトリがなければ作成する
                    if (System.IO.Directory.Exists(dstDir) == false)
                    {
                        System.IO.Directory.CreateDirectory(dstDir);
                        isCopyNeeded = true;
                    }
                }

                string fileSrc = srcDir + "\\" + filename;
                string fileDst = dstDir + "\\" + filename;

                // A copy is needed when the destination is missing or older than the source.
                if ((!System.IO.File.Exists(fileDst)) || System.IO.File.GetLastWriteTime(fileDst) < System.IO.File.GetLastWriteTime(fileSrc))
                {
                    isCopyNeeded = true;
                }
                if (isCopyNeeded && isDoCopy)
                {
                    System.IO.File.Copy(fileSrc, fileDst, true);
                }
                return isCopyNeeded;
            }
            catch (System.IO.IOException ee)
            {
                Console.WriteLine(ee.Message);
            }
            // Reached only after a logged IOException, which is reported as a copy being needed.
            return true;
        }
    }



}
