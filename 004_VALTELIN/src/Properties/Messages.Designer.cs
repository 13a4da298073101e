namespace VALTELIN.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションを指定して ResGen を
    // 実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Messages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Messages() {
        }
        
        /// <summary>
        ///   このクラスが使用しているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VALTELIN.Properties.Messages", typeof(Messages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このクラスを使用して、すべての Resource Lookup で、現在のスレッドです
        ///   CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   ビデオファイルが見つかりません。\nビデオを含まないセンサーファイルは消去を推奨します。
        /// </summary>
        public static string センサーファイル読込_ビデオファイル未存在 {
            get {
                return ResourceManager.GetString("センサーファイル読込_ビデオファイル未存在", resourceCulture);
            }
        }
        
        /// <summary>
        ///   取込可能なセンサーファイルが存在しません。
        /// </summary>
        public static string センサーファイル読込_全ファイル読込失敗 {
            get {
                return ResourceManager.GetString("センサーファイル読込_全ファイル読込失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   デバイス初期化に失敗したか、ビデオファイルが対応していない形式です。\n
        /// </summary>
        public static string ビデオ_オープン不可 {
            get {
                return ResourceManager.GetString("ビデオ_オープン不可", resourceCulture);
            }
        }
        
        /// <summary>
        ///   対応していない形式のビデオです。\nファイル名の拡張子とビデオの形式が正しいか、確認してください。
        /// </summary>
        public static string ビデオ_再生不可 {
            get {
                return ResourceManager.GetString("ビデオ_再生不可", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ビデオ情報の更新に失敗しました。\n暗号化したビデオの場合、権限、パスワードを確認してください。
        /// </summary>
        public static string ビデオ_再生不可_ビデオ一覧更新時 {
            get {
                return ResourceManager.GetString("ビデオ_再生不可_ビデオ一覧更新時", resourceCulture);
            }
        }
        
        /// <summary>
        ///   暗号化したビデオの復号に失敗しました。\nビデオの暗号化、複合に使用されたアプリケーションと、権限、パスワードを確認してください。
        /// </summary>
        public static string ビデオ_復号不可 {
            get {
                return ResourceManager.GetString("ビデオ_復号不可", resourceCulture);
            }
        }
        
        /// <summary>
        ///   暗号化したビデオのパスワードが混在しています。\nパスワードを統一して、もう一度お試し下さい。
        /// </summary>
        public static string ビデオ_復号不可_パスワード混在 {
            get {
                return ResourceManager.GetString("ビデオ_復号不可_パスワード混在", resourceCulture);
            }
        }
        
        /// <summary>
        ///   暗号化したビデオのパスワードが設定されていません。\n設定画面で必ずパスワードを入力してください。
        /// </summary>
        public static string ビデオ_復号不可_パスワード設定 {
            get {
                return ResourceManager.GetString("ビデオ_復号不可_パスワード設定", resourceCulture);
            }
        }
        
        /// <summary>
        ///   スキャンフォルダに選択したフォルダは対象ではありません。
        /// </summary>
        public static string フォルダ_フォルダ選択_ビデオファイル未存在 {
            get {
                return ResourceManager.GetString("フォルダ_フォルダ選択_ビデオファイル未存在", resourceCulture);
            }
        }
        
        /// <summary>
        ///   スキャンフォルダ直下に、解析ソフト再生形式のビデオフォルダがありません。
        /// </summary>
        public static string ローカル_フォルダ選択_解析ソフト再生形式ファイル未存在 {
            get {
                return ResourceManager.GetString("ローカル_フォルダ選択_解析ソフト再生形式ファイル未存在", resourceCulture);
            }
        }
        
        /// <summary>
        ///   H264ライブラリが見つかりません。\nWindowsUpdateから該当ファイルを入手後、実行してください。\n\n「ダウンロードする」をクリックすると、WindowsUpdateのページを表示します。
        ///\nチェックを入れて、「ダウンロード - スタンドアロンインストーラー」リンクを右クリック→「リンク先ファイルをダウンロード」を使用し、\n\nインストール先に「C:\inst32」を指定してください。
        /// </summary>
        public static string 保存_OpenH264ダウンロード {
            get {
                return ResourceManager.GetString("保存_OpenH264ダウンロード", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ダウンロードが完了しましたが、コピーすることはできませんでした。\nデスクトップにファイルを配置しましたので、内容物を「C:\Program Files (x86)\Windows Media Components\Encoders」に配置してください。\n\n同じファイルが存在します。「完了」ページをご確認の上、リンク先ファイルを右クリック→「名前を付け保存(<u>A</u>)」で、\n\nインストール先に「C:\Program Files (x86)\Windows Media Components\Encoders」を指定してください。
        /// </summary>
        public static string 保存_OpenH264ダウンロード_DLLコピー失敗 {
            get {
                return ResourceManager.GetString("保存_OpenH264ダウンロード_DLLコピー失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ダウンロードしたファイルのハッシュ値が、提供元提示値と一致しません。\nネットワークへのアクセスが不安定かもしれません。\nもう一度、「ダウンロードする」をクリックし、「Finish」ページのハッシュ値と突き合わせてください。
        /// </summary>
        public static string 保存_OpenH264ダウンロード_ハッシュ値不一致 {
            get {
                return ResourceManager.GetString("保存_OpenH264ダウンロード_ハッシュ値不一致", resourceCulture);
            }
        }
        
        /// <summary>
        ///   WindowsUpdateのH264ライブラリページにアクセスできません。
        /// </summary>
        public static string 保存_OpenH264ダウンロード_ページアクセス不可 {
            get {
                return ResourceManager.GetString("保存_OpenH264ダウンロード_ページアクセス不可", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ダウンロードを中止しました。\nビデオの切り出し時、同じエラーが発生する状態となっております。
        /// </summary>
        public static string 保存_OpenH264ダウンロード中止 {
            get {
                return ResourceManager.GetString("保存_OpenH264ダウンロード中止", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ダウンロードに失敗しました。\n時間をおいてもう一度お試し下さい。\n繰り返し発生する場合、使用中のサーバーに対してなんらかの制限がかけられている可能性が\nあります。F-Secureサーバー保護等、セキュリティ関連ソフトの設定を見直してください。
        /// </summary>
        public static string 保存_OpenH264ダウンロード失敗 {
            get {
                return ResourceManager.GetString("保存_OpenH264ダウンロード失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ダウンロードが完了しました。\nビデオの切り出しが正常に行えます。
        /// </summary>
        public static string 保存_OpenH264ダウンロード完了 {
            get {
                return ResourceManager.GetString("保存_OpenH264ダウンロード完了", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Windows7プラットフォーム更新プログラムがインストールされていません。\n再生に必要なライブラリが不足しているため、再生出来ません。\n以下のアドレスより「Windows7プラットフォーム更新プログラム」（KB2670838）のダウンロードを行い、パソコンに導入して下さい。\nhttp://support.microsoft.com/kb/2670838/ja
        /// </summary>
        public static string 保存_Win7プラットフォーム更新未インストール {
            get {
                return ResourceManager.GetString("保存_Win7プラットフォーム更新未インストール", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ビデオの切り出しに失敗しました。\nビデオの暗号化、複合、切り出しに使用されたアプリケーションが異なる可能性があります。\nビデオの暗号化、複合、切り出しに使用されたアプリケーションと、権限、パスワードを確認してください。
        /// </summary>
        public static string 保存_切出失敗 {
            get {
                return ResourceManager.GetString("保存_切出失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   切り出しに失敗しました。\nビデオの暗号化、複合に使用されたアプリケーションと、権限、パスワードを確認してください。
        /// </summary>
        public static string 保存_切出失敗_切出元ビデオ無効データ {
            get {
                return ResourceManager.GetString("保存_切出失敗_切出元ビデオ無効データ", resourceCulture);
            }
        }
        
        /// <summary>
        ///   切出し対象が見つかりません。
        /// </summary>
        public static string 保存_失敗 {
            get {
                return ResourceManager.GetString("保存_失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   検索開始位置に対応するビデオの日時が認識できません。
        /// </summary>
        public static string 保存_検証失敗_日時認識不可 {
            get {
                return ResourceManager.GetString("保存_検証失敗_日時認識不可", resourceCulture);
            }
        }
        
        /// <summary>
        ///   検索開始位置に対応するビデオの時間長が認識できません。
        /// </summary>
        public static string 保存_検証失敗_時間長認識不可 {
            get {
                return ResourceManager.GetString("保存_検証失敗_時間長認識不可", resourceCulture);
            }
        }
        
        /// <summary>
        ///   検索開始位置に対応するビデオが、書出可能範囲外です。
        /// </summary>
        public static string 保存_検証失敗_書出可能範囲外 {
            get {
                return ResourceManager.GetString("保存_検証失敗_書出可能範囲外", resourceCulture);
            }
        }
        
        /// <summary>
        ///   切出終了時刻は、開始時刻以降の時刻を設定して下さい。
        /// </summary>
        public static string 保存_検証失敗_終了時刻大小関係不当 {
            get {
                return ResourceManager.GetString("保存_検証失敗_終了時刻大小関係不当", resourceCulture);
            }
        }
        
        /// <summary>
        ///   切出開始時刻は、終了時刻以前の時刻を設定して下さい。
        /// </summary>
        public static string 保存_検証失敗_開始時刻大小関係不当 {
            get {
                return ResourceManager.GetString("保存_検証失敗_開始時刻大小関係不当", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ビデオの書出し方式は一意である必要があります。
        /// </summary>
        public static string 保存_車内映像有無混在 {
            get {
                return ResourceManager.GetString("保存_車内映像有無混在", resourceCulture);
            }
        }
        
        /// <summary>
        ///   アップロードに失敗しました。
        /// </summary>
        public static string 動作レポート_アップロード失敗 {
            get {
                return ResourceManager.GetString("動作レポート_アップロード失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   アップロードが完了しました。
        /// </summary>
        public static string 動作レポート_アップロード完了 {
            get {
                return ResourceManager.GetString("動作レポート_アップロード完了", resourceCulture);
            }
        }
        
        /// <summary>
        ///   動作レポートの作成に失敗しました。\nファイルを使用するアプリケーションが無いか確認してください。\n作成しようとしているファイルに異なる情報が含まれている可能性があります。
        /// </summary>
        public static string 動作レポート_ファイル作成失敗 {
            get {
                return ResourceManager.GetString("動作レポート_ファイル作成失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   動作レポートを作成しました。\n動作する GoogleChrome ブラウザアプリケーションを起動後、ドラッグアンドドロップでご使用下さい。
        /// </summary>
        public static string 動作レポート_ファイル作成完了 {
            get {
                return ResourceManager.GetString("動作レポート_ファイル作成完了", resourceCulture);
            }
        }
        
        /// <summary>
        ///   動作レポートの作成をキャンセルしました。
        /// </summary>
        public static string 動作レポート_作成キャンセル {
            get {
                return ResourceManager.GetString("動作レポート_作成キャンセル", resourceCulture);
            }
        }
        
        /// <summary>
        ///   バグチケット等、登録に失敗しました。
        /// </summary>
        public static string 動作レポート_登録失敗 {
            get {
                return ResourceManager.GetString("動作レポート_登録失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   動作以上が発生した場合などの利用者登録された操作が行われた際の動作レポートを作成し、開発元へ登録を依頼します。
        ///\n登録の途中で、連絡先、メールアドレスの登録をお願いする場合があります。\n\n〔CDドライブに書き込み可能メディアを挿入してください。(起動時に確認した物以外)〕
        ///\n\n・作成する動作レポートには、アプリケーションが記録したログが。\n・フォルダ名には、車両の仕様、システムの仕様及びシリアル番号等、お客様情報を含む\n場合があります。\n・連絡先、メールアドレスは、お客様対応用です。\n\n※登録を拒否する場合や、社内ネットワーク等、開発元へ接続できない状態の場合、作成\nした動作レポート登録データを郵送して下さい。\n送付物\n　（メディア、書込み後のメディア保管ケース、連絡先有りの場合はメールアドレスを記入\n　　した小片書類）
        /// </summary>
        public static string 動作レポート_確認事項 {
            get {
                return ResourceManager.GetString("動作レポート_確認事項", resourceCulture);
            }
        }
        
        /// <summary>
        ///   オンライン認証に失敗しました。
        /// </summary>
        public static string 動作レポート_認証失敗 {
            get {
                return ResourceManager.GetString("動作レポート_認証失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   動作レポート登録フォームへ接続しようとしています。\nログから、原因調査に必要な情報を収集してデータファイルを作成しますので、フォルダ名を記入し、\n新規課題登録登録より、作成したデータファイルを添付して登録を依頼して下さい。\nその後、御社名、部署、役職、お名前の記入をお願いします。必要な場合、フォルダ名\n項目の編集もします。
        ///\n\n　有り無しに関わらず、メールアドレスを登録してください。\n\n※自動URL生成に失敗した場合、手動登録をお願いいたします。\n〔CDドライブに書き込み可能メディアを挿入してください。(起動時に確認した物以外)〕
        ///\n\n・作成する動作レポートには、アプリケーションが記録したログが。\n・フォルダ名には、車両の仕様、システムの仕様及びシリアル番号等、お客様情報を含む\n場合があります。\n・連絡先、メールアドレスは、お客様対応用です。\n\n※登録を拒否する場合や、社内ネットワーク等、開発元へ接続できない状態の場合、作成\nした動作レポート登録データを郵送して下さい。\n送付物\n　（メディア、書込み後のメディア保管ケース、連絡先有りの場合はメールアドレスを記入\n　　した小片書類）
        /// </summary>
        public static string 動作レポート_趣旨 {
            get {
                return ResourceManager.GetString("動作レポート_趣旨", resourceCulture);
            }
        }
        
        /// <summary>
        ///   処理時間が長いため、中止しました。\nはじめから動作レポート作成をやり直してください。
        /// </summary>
        public static string 動作レポート_送信タイムアウト {
            get {
                return ResourceManager.GetString("動作レポート_送信タイムアウト", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Gイベントのしきい値は、数値での入力をお願いします。
        /// </summary>
        public static string 設定_Gイベントしきい値不正 {
            get {
                return ResourceManager.GetString("設定_Gイベントしきい値不正", resourceCulture);
            }
        }
        
        /// <summary>
        ///   オンライン認証を中止しました。\nやり直す場合は「オンライン認証」をクリックしてください。
        /// </summary>
        public static string 設定_オンライン認証キャンセル {
            get {
                return ResourceManager.GetString("設定_オンライン認証キャンセル", resourceCulture);
            }
        }
        
        /// <summary>
        ///   オンライン認証を中止しました。\nやり直す場合は「オンライン認証」をクリックしてください。
        /// </summary>
        public static string 設定_オンライン認証タイムアウト {
            get {
                return ResourceManager.GetString("設定_オンライン認証タイムアウト", resourceCulture);
            }
        }
        
        /// <summary>
        ///   オンライン認証時に登録したトークンが無効です。\nもう一度、オンライン認証を実行してください。
        /// </summary>
        public static string 設定_オンライン認証トークン無効 {
            get {
                return ResourceManager.GetString("設定_オンライン認証トークン無効", resourceCulture);
            }
        }
        
        /// <summary>
        ///   オンライン認証が完了しました。
        /// </summary>
        public static string 設定_オンライン認証完了 {
            get {
                return ResourceManager.GetString("設定_オンライン認証完了", resourceCulture);
            }
        }
        
        /// <summary>
        ///   オンライン認証を実行するには、インターネットへの接続が必要です。\n接続可能な状態か確認して、再度実行してください。
        /// </summary>
        public static string 設定_オンライン認証実行不可 {
            get {
                return ResourceManager.GetString("設定_オンライン認証実行不可", resourceCulture);
            }
        }
        
        /// <summary>
        ///   オンライン認証で使用する認証コードは、10桁での入力をお願いします。
        /// </summary>
        public static string 設定_オンライン認証桁数不足 {
            get {
                return ResourceManager.GetString("設定_オンライン認証桁数不足", resourceCulture);
            }
        }
        
        /// <summary>
        ///   新しいパスワードと確認用パスワードが一致しません。
        /// </summary>
        public static string 設定_パスワード不一致 {
            get {
                return ResourceManager.GetString("設定_パスワード不一致", resourceCulture);
            }
        }
        
        /// <summary>
        ///   パスワード変更処理が完了しました。
        /// </summary>
        public static string 設定_パスワード変更完了 {
            get {
                return ResourceManager.GetString("設定_パスワード変更完了", resourceCulture);
            }
        }
        
        /// <summary>
        ///   新しいパスワードが未入力です。パスワードを変更する場合、入力をお願いします。
        /// </summary>
        public static string 設定_パスワード必須 {
            get {
                return ResourceManager.GetString("設定_パスワード必須", resourceCulture);
            }
        }
        
        /// <summary>
        ///   保存に失敗しました。ファイルを使用するアプリケーションが無いか確認してください。
        /// </summary>
        public static string 設定_ファイル保存失敗 {
            get {
                return ResourceManager.GetString("設定_ファイル保存失敗", resourceCulture);
            }
        }
        
        /// <summary>
        ///   現在のパスワードが現在のパスワードと一致しません。
        /// </summary>
        public static string 設定_現在パスワード不一致 {
            get {
                return ResourceManager.GetString("設定_現在パスワード不一致", resourceCulture);
            }
        }
    }
}
