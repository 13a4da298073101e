/*
 * Exchanges an 18-character license code for a password with an online authentication service over
 * HTTP. AuthenticateAsync first posts the code to the login endpoint, then uses the returned token
 * as a bearer credential to request the password. Both requests are built by CreateRequestMessage,
 * which supplies the URL, API key and headers, and are checked by ValidateResponseDataAsync for
 * status and error codes. The endpoint URL and API key are read lazily from the application
 * settings into static fields shared by all instances. The cancellation source exists only while
 * AuthenticateAsync runs, so Cancel has an effect only during that window.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using VALTELIN.Common.Extensions;
using VALTELIN.Properties;


namespace VALTELIN.Models
{
    /// <summary>
    /// オンラインサーバーと通信を行うクラスです。
    /// </summary>
    public class OnLineServer : IDisposable
    {
        /// <summary>
        /// Codes shorter than this are rejected before any request is sent; longer codes are sent
        /// as they are.
        /// </summary>
        public static readonly int LicenseCodeLength = 18;

        // ログインのリクエストデータ
        class RequestDataLogin
        {
            /// <summary>
            /// Sent as the JSON body of the login request.
            /// </summary>
            public string LicenseCode { get; set; }
        }

        // ログインのレスポンスデータ
        class ResponseDataLogin : ResponseDataBase
        {
            /// <summary>
            /// Only Token is read in this class.
            /// </summary>
            public Company CompanyData { get; set; }
            public string Token { get; set; }
        }

        // パスワード取得のレスポンスデータ
        class ResponseDataPassword : ResponseDataBase
        {
            public string Password { get; set; }
        }

        // レスポンスデータの基礎的なもの
        class ResponseDataBase
        {
            /// <summary>
            /// Zero means success; any other value makes ValidateResponseDataAsync throw using
            /// ErrorMessage.
            /// </summary>
            public int ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
        }

        // 会社データ
        class Company
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }


        // キャンセルトークンソース
        private CancellationTokenSource m_CancelTokenSource;

        /// <summary>
        /// オンライン認証URLを取得します。
        /// </summary>
        public static string UrlOfPlayOnLineAuthentication
        {
            get
            {
                // Loaded once: a missing setting becomes an empty string, so later reads skip the
                // lookup, and the development override is applied right after loading.
                if (m_UrlOfPlayOnLineAuthentication == null)
                {
                    m_UrlOfPlayOnLineAuthentication = ConfigurationManager.AppSettings["OnLineAuthenticationUrl"] ??
                                                    string.Empty;
                    SetAuthenticationDevelopmentUrlAndApiKey();
                }

                return m_UrlOfPlayOnLineAuthentication;
            }
        }

        // オンライン認証URL
        private static string m_UrlOfPlayOnLineAuthentication;

        /// <summary>
        /// オンライン認証APIキーを取得します。
        /// </summary>
        public static string ApiKeyOfPlayOnLineAuthentication
        {
            get
            {
                if (m_ApiKeyOfPlayOnLineAuthentication == null)
                {
                    // The key may also be replaced when the URL getter runs; since
                    // CreateRequestMessage reads the URL before the key, that override is in place
                    // by the time the header is added.
                    m_ApiKeyOfPlayOnLineAuthentication =
                        ConfigurationManager.AppSettings["OnLineAuthenticationApiKey"];
                    if (string.IsNullOrEmpty(m_ApiKeyOfPlayOnLineAuthentication))
                    {
                        m_ApiKeyOfPlayOnLineAuthentication = "YOUR_API_KEY";
                    }
                }

                return m_ApiKeyOfPlayOnLineAuthentication;
            }
        }

        // オンライン認証APIキー
        private static string m_ApiKeyOfPlayOnLineAuthentication;


        /// <summary>
        /// 認証して、パスワードを取得します。
        /// </summary>
        /// <param name="licenseCode">認証コード</param>
        /// <returns>パスワード文字列を戻り値とする非同期処理</returns>
        public async Task<string> AuthenticateAsync(string licenseCode)
        {
            // SPT13K(VALTELIN) 認証コードが長さ足りない 2022.4.12 added--->>>
            if (licenseCode.Length < LicenseCodeLength)
            {
                // Thrown outside the try block, so this error reaches the caller as is rather than
                // through the catch clauses below.
                Messages.設定_オンライン認証桁数不足.ThrowException(OnLineServerExceptionKind.LicenseCodeLengthMismatch);
            }
            // SPT13K(VALTELIN) 認証コードが長さ足りない 2022.4.12 added---<<<

            try
            {
                // A fresh source is created for each call; both requests use its token, and the
                // using block disposes it when they finish or fail.
                using (m_CancelTokenSource = new CancellationTokenSource())
                {
                    var login = await LoginAsync(licenseCode);
                    // The token returned by login authorizes the password request, so the two
                    // calls must run in this order.
                    var password = await GetPasswordAsync(login.Token);
                    return password.Password;
                }

            }
            catch (TaskCanceledException exp)
            {
                // This runs before the finally block, so the source is still assigned. A requested
                // cancellation means Cancel was called; otherwise the exception is reported as a
                // timeout, which is how HttpClient signals an expired Timeout.
                throw new TaskCanceledException(this.m_CancelTokenSource.IsCancellationRequested 
                    ? Messages.設定_オンライン認証キャンセル
                    : Messages.設定_オンライン認証タイムアウト, exp);
            }
            catch (Exception exp) when (exp.IsMatchKeyType<OnLineServerExceptionKind>() == false)
            {
                // Exceptions carrying an OnLineServerExceptionKind skip this clause and propagate
                // unchanged; anything else, such as a failed HTTP send, is rethrown wrapped with
                // the generic message.
                exp.ThrowWrappedException(Messages.設定_オンライン認証実行不可);
            }
            finally
            {
                // Clearing the field after every attempt turns later Cancel and Dispose calls into
                // no-ops.
                this.m_CancelTokenSource = null;
            }

            // Reached only if the wrapping call returns without throwing.
            return null;
        }

        /// <summary>
        /// ログインします。
        /// </summary>
        /// <param name="licenseCode">認証コード</param>
        /// <returns>ログイン結果のレスポンスデータを戻り値とする非同期処理</returns>
        private async Task<ResponseDataLogin> LoginAsync(string licenseCode)
        {
            // A POST with no query parameters, so the URI is just the base URL followed by login.
            var requestMessage = await CreateRequestMessage(HttpMethod.Post, "login");

            var data = new RequestDataLogin
            {
                LicenseCode = licenseCode
            };
            var json = data.SerializeJson();
            // The JSON body carries the license code.
            requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await App.Current.HttpClient.SendAsync(requestMessage, m_CancelTokenSource.Token);
            return await ValidateResponseDataAsync<ResponseDataLogin>(response);
        }

        /// <summary>
        /// パスワードを取得します。
        /// </summary>
        /// <param name="authenticationToken">認証トークン</param>
        /// <returns>パスワードを戻り値とする非同期処理</returns>
        private async Task<ResponseDataPassword> GetPasswordAsync(string authenticationToken)
        {
            // The token goes into a Bearer Authorization header, and sha256=false becomes the
            // query string, giving base URL + password?sha256=false.
            var requestMessage = await CreateRequestMessage(
                HttpMethod.Get,
                "password",
                authenticationToken,
                new Dictionary<string, string>
                {
                    ["sha256"] = "false"
                });

            var response = await App.Current.HttpClient.SendAsync(requestMessage, m_CancelTokenSource.Token);
            return await ValidateResponseDataAsync<ResponseDataPassword>(response);
        }

        /// <summary>
        /// リクエストメッセージを作成します。
        /// </summary>
        /// <param name="method">HTTPリクエストメソッド</param>
        /// <param name="apiName">API名</param>
        /// <param name="authenticationToken">認証トークン（任意）</param>
        /// <param name="queryParameters">クエリ文字列（任意）</param>
        /// <returns>リクエストメッセージを戻り値とする非同期処理</returns>
        private async Task<HttpRequestMessage> CreateRequestMessage(
            HttpMethod method,
            string apiName,
            string authenticationToken = null,
            Dictionary<string, string> queryParameters = null)
        {
            // Query parameters are encoded only for GET requests with at least one entry;
            // FormUrlEncodedContent turns the dictionary into text such as sha256=false. Otherwise
            // the query stays null and the URI gets none.
            var query = method == HttpMethod.Get && queryParameters?.Any() == true
                ? await new FormUrlEncodedContent(queryParameters).ReadAsStringAsync()
                : null;

            // apiName is appended by plain concatenation, so the configured base URL needs its
            // trailing slash: a base ending in client/ plus login gives client/login.
            var uri = new UriBuilder(UrlOfPlayOnLineAuthentication + apiName)
            {
                Query = query
            }.ToString();

            var requestMessage = new HttpRequestMessage(method, uri);
            requestMessage.Headers.Add("ContentType", "application/json");
            // Every request carries the API key; the Authorization header is added only when a
            // token is given, so the login request has none.
            requestMessage.Headers.Add("x-api-key", ApiKeyOfPlayOnLineAuthentication);
            if (authenticationToken != null)
            {
                requestMessage.Headers.Add("Authorization", "Bearer " + authenticationToken);
            }

            return requestMessage;
        }

        /// <summary>
        /// エラーレスポンスであれば、例外を発生させます。
        /// </summary>
        /// <typeparam name="TResponseData">レスポンスデータの型</typeparam>
        /// <param name="response">レスポンス</param>
        /// <returns>レスポンスデータを戻り値とする非同期処理</returns>
        private async Task<TResponseData> ValidateResponseDataAsync<TResponseData>(HttpResponseMessage response)
            where TResponseData : ResponseDataBase
        {
            // A 401 status is treated as an invalid token and is checked before the general
            // success test.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Messages.設定_オンライン認証トークン無効.ThrowException(OnLineServerExceptionKind.InvalidAuthenticationToken);
            }

            else if (response.IsSuccessStatusCode)
            {
                // Only on a 2xx status is the body read and deserialized into the requested type.
                var responseData = (await response.Content.ReadAsStringAsync()).DeserializeJson<TResponseData>();
                if (responseData.ErrorCode != 0)
                {
                    // A 2xx response can still report failure through ErrorCode, in which case the
                    // server's own message becomes the exception text.
                    responseData.ErrorMessage.ThrowException(OnLineServerExceptionKind.AuthenticationFailure);
                }

                return responseData;
            }

            // Any other non-success status yields null instead of an exception.
            return null;
        }

        /// <summary>
        /// 認証処理が実行中であればキャンセルします。
        /// </summary>
        public void Cancel() => m_CancelTokenSource?.Cancel();

        /// <summary>
        /// Disposes the source of an authentication still in progress, then clears the field so a
        /// second call does nothing.
        /// </summary>
        public void Dispose()
        {
            m_CancelTokenSource?.Dispose();
            m_CancelTokenSource = null;
        }

        /// <summary>
        /// ネットワーク構築環境によっては、オンライン認証URLと認証キーが上書きできないので、
        /// ローカルから認証テストを行う場合、事前にURLと認証キーを上書きします。
        /// </summary>
        private static void SetAuthenticationDevelopmentUrlAndApiKey()
        {
            // A URL setting of exactly DevEnv switches both the URL and the API key to fixed
            // development values; any other setting leaves them unchanged.
            if (m_UrlOfPlayOnLineAuthentication == "DevEnv")
            {
                m_UrlOfPlayOnLineAuthentication = "https://dev-auth.example/account/v1/client/";
                m_ApiKeyOfPlayOnLineAuthentication = "YOUR_DEV_API_KEY";
            }
        }
    }
}
