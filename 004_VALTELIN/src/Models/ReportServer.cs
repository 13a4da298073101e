/*
 * Registers, uploads and commits an operation report with a web service in three steps.
 * GetPasswordAsync sends an entry request and keeps the returned receipt number and blob URI in
 * fields, returning a password built from the receipt time. AddReportAsync then needs those
 * fields: it uploads the file to the blob URI, retrying on storage failures, and commits the
 * receipt number. Each operation puts a new CancellationTokenSource in one shared field so Cancel
 * can reach the request in flight, then clears it. The service URL and API key are read from app
 * settings once and kept in static fields.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Azure;
using Azure.Storage.Blobs;

using Newtonsoft.Json;

using VALTELIN.Common.Extensions;

using VALTELIN.Properties;

namespace VALTELIN.Models
{
	/// <summary>
	/// レポートサーバー
	/// </summary>
	public class ReportServer : IDisposable
	{
		/// <summary>Webサーバー連携用サービスURL</summary>
		private static string _serviceUrl = null;
		/// <summary>サービスURLを取得します</summary>
		public static string ServiceUrl
		{
			get
			{
				// The setting is read only while the cached value is null, so a missing setting is
				// read again on every access.
				if(_serviceUrl == null)
				{
					_serviceUrl = ConfigurationManager.AppSettings["ReportServer.ServiceUrl"];
					// Runs after the read so the marker value "DevEnv" can replace both values;
					// because it also assigns _apiKey, ApiKey then returns the development key
					// without reading its own setting.
					SetUrlAndApiKeyForDevEnv();
				}

				return _serviceUrl;
			}
		}

		/// <summary>Webサーバー連携用APIキー</summary>
		private static string _apiKey = null;
		/// <summary> APIキーを取得します</summary>
		public static string ApiKey
		{
			get
			{
				if(_apiKey == null)
				{
					_apiKey = ConfigurationManager.AppSettings["ReportServer.ApiKey"];

					// A missing or empty setting falls back to a built-in key, so ApiKey never
					// returns null.
					if(string.IsNullOrEmpty(_apiKey)) _apiKey = "<DEFAULT_API_KEY>";
				}

				return _apiKey;
			}
		}

		/// <summary>キャンセルトークン</summary>
		CancellationTokenSource cancelTokenSource = null;

		/// <summary>受付番号</summary>
		string receiptNumber = null;

		/// <summary>レポートURL</summary>
		Uri reportUri = null;

		/// <summary>
		/// データアップロードに必要となる暗号化用パスワードを非同期で取得します
		/// </summary>
		/// <returns>パスワード</returns>
		public async Task<string> GetPasswordAsync()
		{
			try
			{
				// The using disposes the source when the request ends, and finally nulls the
				// field, so Cancel between operations does nothing.
				using(cancelTokenSource = new CancellationTokenSource())
				{
					var response = await EntryAsync();

					// 受付番号を保持しておく
					receiptNumber = response.ReceiptNumber;
					reportUri = response.DataUri;

					// The password is "MoT_" followed by fourteen digits for the receipt time's
					// year, month, day, hour, minute and second.
					return $"MoT_{response.ReceiptTime:yyyyMMddHHmmss}";
				}
			}
			catch(TaskCanceledException ex)
			{
				// A TaskCanceledException comes either from Cancel or from an HTTP timeout; the
				// source's cancel flag picks the message that tells them apart.
				throw new TaskCanceledException(cancelTokenSource.IsCancellationRequested ? Messages.動作レポート_作成キャンセル : Messages.動作レポート_送信タイムアウト, ex);
			}
			catch(Exception ex) when(!ex.IsMatchKeyType<ReportServerExceptionKind>())
			{
				// The filter lets exceptions already tagged with a ReportServerExceptionKind pass
				// through unchanged; any other failure is wrapped as a registration failure.
				ex.ThrowWrappedException(Messages.動作レポート_登録失敗);
				return null;
			}
			finally
			{
				cancelTokenSource = null;
			}
		}

		/// <summary>
		/// レポートを非同期でアップロードします
		/// </summary>
		/// <remarks>
		/// <see cref="GetPasswordAsync"/>による暗号化用パスワードの取得とセットで使用する必要があります
		/// </remarks>
		/// <param name="filePath"></param>
		/// <returns>アップロード結果</returns>
		private async Task<bool> UploadReportAsync(string filePath)
		{
			try
			{
				using(cancelTokenSource = new CancellationTokenSource())
				{
					// The URI stored by GetPasswordAsync is the only input to the client; no other
					// credentials are passed.
					var blobClient = new BlobClient(reportUri);

					// UploadAsync is called with overwrite set to true, so a retry from
					// AddReportAsync can replace a blob left by an earlier attempt.
					using(var uploadStream = File.OpenRead(filePath))
					{
						// アップロード
						await blobClient.UploadAsync(uploadStream, true, cancelTokenSource.Token);

						return true;
					}
				}
			}
			catch(TaskCanceledException ex)
			{
				throw new TaskCanceledException(cancelTokenSource.IsCancellationRequested ? Messages.動作レポート_作成キャンセル : Messages.動作レポート_送信タイムアウト, ex);
			}
			catch(RequestFailedException ex)
			{
				// Storage failures are rethrown by type, ahead of the general catch, so the retry
				// loop in AddReportAsync can catch them.
				throw ex;
			}
			catch(Exception ex)
			{
				ex.ThrowWrappedException(Messages.動作レポート_アップロード失敗);
				return false;
			}
			finally
			{
				cancelTokenSource = null;
			}
		}

		/// <summary>
		/// レポートを非同期でアップロードします
		/// </summary>
		/// <remarks>
		/// <see cref="GetPasswordAsync"/>による事前の暗号化用パスワードの取得が必要となります
		/// </remarks>
		/// <param name="filePath"></param>
		/// <returns>受付番号、null:アップロードに失敗</returns>
		public async Task<string> AddReportAsync(string filePath)
		{
			// Without a receipt number from GetPasswordAsync there is nothing to commit, so the
			// call fails with NotEntry.
			if(receiptNumber == null) Messages.動作レポート_登録失敗.ThrowException(ReportServerExceptionKind.NotEntry);

			// リトライ回数（Azureは処理が安定しないため）
			var uploadRetryCount = 3;

			// リトライ制御
			while(true)
			{
				try
				{
					await UploadReportAsync(filePath);

					break;
				}
				catch(RequestFailedException ex)
				{
					// The counter starts at 3: failures leave 2, then 1, then 0, which throws, so
					// there are at most three attempts. Other exceptions leave the loop at once.
					if(--uploadRetryCount <= 0)
						ex.ThrowWrappedException(Messages.動作レポート_アップロード失敗);

					continue;
				}
			}

			try
			{
				// A new source is needed because the upload's finally already set the field to
				// null.
				using(cancelTokenSource = new CancellationTokenSource())
				{
					// 指定した受付番号をコミットします
					var response = await CommitAsync(receiptNumber);

					// A response with no commit time yields null instead of the receipt number.
					return response.CommittedTime == null ? null : receiptNumber;
				}
			}
			catch(TaskCanceledException ex)
			{
				throw new TaskCanceledException(cancelTokenSource.IsCancellationRequested ? Messages.動作レポート_作成キャンセル : Messages.動作レポート_送信タイムアウト, ex);
			}
			catch(Exception ex) when(!ex.IsMatchKeyType<ReportServerExceptionKind>())
			{
				ex.ThrowWrappedException(Messages.動作レポート_登録失敗);
				return null;
			}
			finally
			{
				cancelTokenSource = null;
			}
		}

		#region private API

		/// <summary>
		/// 動作レポートを登録します
		/// </summary>
		async Task<EntryResponse> EntryAsync()
		{
			// リクエストメッセージを作成
			var request = await CreateRequestMessage(HttpMethod.Get, "entry");

			// リクエスト送信
			var response = await App.Current.HttpClient.SendAsync(request, cancelTokenSource.Token);

			// レスポンスデータのバリデーションを行う
			return await ValidateResponseDataAsync<EntryResponse>(response);
		}

		/// <summary>
		/// 動作レポートをコミットします
		/// </summary>
		/// <param name="receiptNumber">受付番号</param>
		async Task<CommitResponse> CommitAsync(string receiptNumber)
		{
			// リクエストメッセージを作成
			var request = await CreateRequestMessage(HttpMethod.Get, $"commit/{receiptNumber}");

			// リクエスト送信
			var response = await App.Current.HttpClient.SendAsync(request, cancelTokenSource.Token);

			// レスポンスデータのバリデーションを行う
			return await ValidateResponseDataAsync<CommitResponse>(response);
		}

		/// <summary>
		/// リクエストメッセージを生成します
		/// </summary>
		/// <param name="method">HTTPリクエストの種類</param>
		/// <param name="queryParameters">クエリ文字列の指定</param>
		/// <param name="apiName">APIの種類</param>
		async Task<HttpRequestMessage> CreateRequestMessage(HttpMethod method, string apiName, Dictionary<string, string> queryParameters = null)
		{
			// Get要求はクエリ文字列をURIに含める
			var query = method == HttpMethod.Get && queryParameters?.Any() == true
				? await new FormUrlEncodedContent(queryParameters).ReadAsStringAsync() : null;

			// {ServiceUrl}{apiName}?{queryParameters}
			var uri = new UriBuilder($"{ServiceUrl}{apiName}");

			// Query text is added only for GET requests with parameters. Both callers pass none,
			// so apiName such as "commit/R1" is appended straight after ServiceUrl, which must
			// therefore end with a slash.
			if(query != null) uri.Query = query;

			// Every request carries the API key in the x-api-key header.
			return new HttpRequestMessage(method, uri.ToString())
			{
				Headers =
				{
					{ "ContentType", "application/json" },
					{ "x-api-key", ApiKey },
				},
			};
		}

		/// <summary>
		/// レスポンスデータのバリデーションを行います
		/// </summary>
		/// <param name="response"></param>
		async Task<TResponseData> ValidateResponseDataAsync<TResponseData>(HttpResponseMessage response)
			where TResponseData : ResponseDataBase
		{
			// 認証異常の場合はエラー例外
			if(response.StatusCode == HttpStatusCode.Unauthorized)
			{
				// 401 is checked before the success test, so authentication failures get their own
				// kind.
				Messages.動作レポート_認証失敗.ThrowException(ReportServerExceptionKind.AuthenticationFailure);
			}
			else if(response.IsSuccessStatusCode)
			{
				// A 2xx body can still report failure: a nonzero ErrorCode throws with the
				// server's message.
				var responseData = (await response.Content.ReadAsStringAsync()).DeserializeJson<TResponseData>();

				// レスポンスデータ失敗の場合は例外
				if(responseData.ErrorCode != 0) responseData.ErrorMessage.ThrowException(ReportServerExceptionKind.ReportFailure);

				return responseData;
			}

			// A non-success status other than 401 is a report failure that names the status.
			Messages.動作レポート_登録失敗.AppendDetailMessage($"{(int)response.StatusCode} {response.ReasonPhrase}").ThrowException(ReportServerExceptionKind.ReportFailure);
			return null;
		}

		#endregion

		/// <summary>
		/// 処理をキャンセルします
		/// </summary>
		public void Cancel() => cancelTokenSource?.Cancel();

		/// <summary>
		/// キャンセルトークンを破棄します
		/// </summary>
		public void Dispose()
		{
			// Disposing while a request is running also disposes the source that Cancel would use.
			cancelTokenSource?.Dispose();
			cancelTokenSource = null;
		}

		/// <summary>
		/// 開発環境用のサービスURL、APIキーをセットします
		/// </summary>
		static void SetUrlAndApiKeyForDevEnv()
		{
			// ReportServer.ServiceURLに開発環境用の値セットされているのをトリガーに
			// 各プロパティに値を代入する

			if(_serviceUrl == "DevEnv")
			{
				// Replaces the marker with the development URL and key.
				_serviceUrl = "https://devservice.example/api/report/";
				_apiKey = "<DEV_API_KEY>";
			}
		}

		/// <summary>
		/// 動作レポート登録応答
		/// </summary>
		private class EntryResponse : ResponseDataBase
		{
			/// <summary>受付番号</summary>
			public string ReceiptNumber { get; set; }

			/// <summary>レポートURI</summary>
			public Uri DataUri { get; set; }

			/// <summary>受付時刻</summary>
			public DateTime ReceiptTime { get; set; }
		}

		/// <summary>
		/// 動作レポートコミット応答
		/// </summary>
		private class CommitResponse : ResponseDataBase
		{
			/// <summary>登録時刻</summary>
			public DateTime? CommittedTime { get; set; }
		}

		/// <summary>
		/// レスポンスデータ（基底クラス）
		/// </summary>
		private class ResponseDataBase
		{
			/// <summary>エラーコード</summary>
			public int ErrorCode { get; set; }

			/// <summary>エラー文字列</summary>
			public string ErrorMessage { get; set; }
		}
	}
}
