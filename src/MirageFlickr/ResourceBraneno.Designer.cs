namespace MirageFlickr {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ResourceBraneno {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResourceBraneno() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MirageFlickr.ResourceBraneno", typeof(ResourceBraneno).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AppTitle {
            get {
                return ResourceManager.GetString("AppTitle", resourceCulture);
            }
        }
        
        internal static string Concept {
            get {
                return ResourceManager.GetString("Concept", resourceCulture);
            }
        }
        
        internal static string ErBrowse {
            get {
                return ResourceManager.GetString("ErBrowse", resourceCulture);
            }
        }
        
        internal static string MessageDelete {
            get {
                return ResourceManager.GetString("MessageDelete", resourceCulture);
            }
        }
        
        internal static string MessageInet {
            get {
                return ResourceManager.GetString("MessageInet", resourceCulture);
            }
        }
        
        internal static string MessageNoRegist {
            get {
                return ResourceManager.GetString("MessageNoRegist", resourceCulture);
            }
        }
        
        internal static string MessageRegistNg {
            get {
                return ResourceManager.GetString("MessageRegistNg", resourceCulture);
            }
        }
        
        internal static string MessageRegistOk {
            get {
                return ResourceManager.GetString("MessageRegistOk", resourceCulture);
            }
        }
        
        internal static string MessageTrial {
            get {
                return ResourceManager.GetString("MessageTrial", resourceCulture);
            }
        }
        
        internal static string MessageTrialCount {
            get {
                return ResourceManager.GetString("MessageTrialCount", resourceCulture);
            }
        }
        
        internal static string MessageWait {
            get {
                return ResourceManager.GetString("MessageWait", resourceCulture);
            }
        }
        
        internal static string MotifNotFound {
            get {
                return ResourceManager.GetString("MotifNotFound", resourceCulture);
            }
        }
        
        internal static string NotReadyAlbum {
            get {
                return ResourceManager.GetString("NotReadyAlbum", resourceCulture);
            }
        }
        
        internal static string NotReadyCollection {
            get {
                return ResourceManager.GetString("NotReadyCollection", resourceCulture);
            }
        }
        
        internal static string OAuthNG {
            get {
                return ResourceManager.GetString("OAuthNG", resourceCulture);
            }
        }
        
        internal static string OAuthOK {
            get {
                return ResourceManager.GetString("OAuthOK", resourceCulture);
            }
        }
        
        internal static string PersonalText {
            get {
                return ResourceManager.GetString("PersonalText", resourceCulture);
            }
        }
        
        internal static string TipBrowse {
            get {
                return ResourceManager.GetString("TipBrowse", resourceCulture);
            }
        }
        
        internal static string TipUplaod {
            get {
                return ResourceManager.GetString("TipUplaod", resourceCulture);
            }
        }
        
        internal static string Up1 {
            get {
                return ResourceManager.GetString("Up1", resourceCulture);
            }
        }
        
        internal static string Up2 {
            get {
                return ResourceManager.GetString("Up2", resourceCulture);
            }
        }
        
        internal static string Up3 {
            get {
                return ResourceManager.GetString("Up3", resourceCulture);
            }
        }
        
        internal static string Up4 {
            get {
                return ResourceManager.GetString("Up4", resourceCulture);
            }
        }
        
        internal static string Up5 {
            get {
                return ResourceManager.GetString("Up5", resourceCulture);
            }
        }
        
        internal static string Up6 {
            get {
                return ResourceManager.GetString("Up6", resourceCulture);
            }
        }
        
        internal static string Up7 {
            get {
                return ResourceManager.GetString("Up7", resourceCulture);
            }
        }
        
        internal static string Up8 {
            get {
                return ResourceManager.GetString("Up8", resourceCulture);
            }
        }
        
        internal static string Up9 {
            get {
                return ResourceManager.GetString("Up9", resourceCulture);
            }
        }
        
        internal static string UpAuth {
            get {
                return ResourceManager.GetString("UpAuth", resourceCulture);
            }
        }
        
        internal static string UpCanceled {
            get {
                return ResourceManager.GetString("UpCanceled", resourceCulture);
            }
        }
        
        internal static string UpError {
            get {
                return ResourceManager.GetString("UpError", resourceCulture);
            }
        }
        
        internal static string Uploaded {
            get {
                return ResourceManager.GetString("Uploaded", resourceCulture);
            }
        }
        
        internal static string UrlCC {
            get {
                return ResourceManager.GetString("UrlCC", resourceCulture);
            }
        }
        
        internal static string UrlCommons {
            get {
                return ResourceManager.GetString("UrlCommons", resourceCulture);
            }
        }
        
        internal static string UrlHelp {
            get {
                return ResourceManager.GetString("UrlHelp", resourceCulture);
            }
        }
        
        internal static string UrlHome {
            get {
                return ResourceManager.GetString("UrlHome", resourceCulture);
            }
        }
        
        internal static string UrlNews {
            get {
                return ResourceManager.GetString("UrlNews", resourceCulture);
            }
        }
        
        internal static string UrlProject {
            get {
                return ResourceManager.GetString("UrlProject", resourceCulture);
            }
        }
    }
}
