using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Timers;

namespace TalsaDex
{
    /// <summary>
    /// Client for the wallet service. Every call builds a fresh HttpWebRequest against _baseUrl and
    /// sends the same five headers: bearer token, merchant, store and cash IDs, and Api-Version 2.
    /// A timer also sends a heartbeat every few seconds until Dispose is called.
    /// </summary>
    public class SelnorenClient : IDisposable
    {
        private System.Timers.Timer _refreshTimer;
        private string _baseUrl;
        private readonly Action<string, string> log;
        private readonly string version;

        /// <summary>
        /// These fields are public and are read each time a request is built, so changing them
        /// takes effect on the next call, including the next heartbeat.
        /// </summary>
        public string auth_token;
        public string merchant_id;
        public string merchant_store;
        public string merchant_cash;

        /// <summary>
        /// The heartbeat argument is in seconds: 30 gives an interval of 30000 ms. The host and
        /// port only form the base URL, which is always HTTPS.
        /// </summary>
        public SelnorenClient(string host, int port, Action<string, string> log, string auth_token, string merchant_id, string merchant_store, string merchant_cash, int heartbeat, string version)
        {
            this.version = version;
            this.auth_token = auth_token;
            this.merchant_id = merchant_id;
            this.merchant_store = merchant_store;
            this.merchant_cash = merchant_cash;

            _refreshTimer = new System.Timers.Timer();
            _refreshTimer.AutoReset = true;
            _refreshTimer.Start();
            _refreshTimer.Interval = TimeSpan.FromSeconds(heartbeat).TotalMilliseconds;
            this.log = log;

            // Elapsed runs on a thread-pool thread, so heartbeats can overlap with calls made from
            // the caller's thread. They share only the read-only URL and the public header fields.
            _refreshTimer.Elapsed += OnRefreshTimeout;

            _baseUrl = $"https://{host}:{port}";

            // The auth token is left out of this line on purpose, so the log shows where the
            // client points without exposing the credential.
            log($"New SelnorenClient (Host: {host}, Port: {port}, Version: {version}, MerchantId: {merchant_id}, MerchantStore: {merchant_store}, MerchantCash: {merchant_cash})", nameof(SelnorenClient));

            // Only server certificates with no policy errors are accepted. Note that this callback
            // is process-wide through ServicePointManager, not limited to this client.
            ServicePointManager.ServerCertificateValidationCallback += delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; };
        }

        /// <summary>
        /// Registers an order. With pos_order the order goes to /pos-orders, the caller's own
        /// object is returned with only its Id replaced by the server's orderId, and the rest of
        /// the response is dropped. Otherwise the deserialized server order is returned.
        /// </summary>
        public Order CreateOrder(Order order, TimeSpan timeout, bool pos_order)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + (pos_order ? "/pos-orders" : "/orders"));
            request.Method = "POST";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

            request.Headers.Add($"Authorization: Bearer {auth_token}");
            request.Headers.Add($"X-Merchant-ID: {merchant_id}");
            request.Headers.Add($"X-Store-ID: {merchant_store}");
            request.Headers.Add($"X-Cash-ID: {merchant_cash}");

            request.Headers.Add($"Api-Version: {2}");
            request.ContentType = "application/json";

            // This overrides the 10-second default set above, so the caller's timeout is the one
            // that applies to the whole exchange.
            request.Timeout = (int)timeout.TotalMilliseconds;

            string json = JsonConvert.SerializeObject(order, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

            log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(CreateOrder));
            byte[] content = Encoding.UTF8.GetBytes(json);
            // The body is written outside the try, so failures while connecting or writing it
            // propagate without the log entry, without the timeout message and without the
            // connection-error translation below.
            request.GetRequestStream().Write(content, 0, content.Length);

            try
            {
                WebResponse response = request.GetResponse();
                string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();

                log($"Response: {analyzeResponse}", nameof(CreateOrder));

                Order result = JsonConvert.DeserializeObject<Order>(analyzeResponse);

                if (pos_order)
                {
                    //В этом случае проставляется Id, старого заказа. Обратная совместимость
                    order.Id = result.orderId;
                    return order;
                }

                response.Dispose();
                return result;
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(CreateOrder));
                // Errors are translated in a fixed order. A timeout becomes a short timeout
                // message. A body containing "payLimitRefuse" becomes an exception whose message
                // is the raw body, so callers can parse it. A name-resolution failure becomes the
                // connection message. Anything else is rethrown unchanged.
                if (exception is WebException web_exception)
                {
                    if (web_exception.Status == WebExceptionStatus.Timeout)
                        throw new Exception("Время ожидания истекло");

                    // The error body can be read only once. After this read, HandleWebException
                    // and the rethrown exception no longer carry it.
                    Stream stream = web_exception.Response?.GetResponseStream();

                    if (stream != null)
                    {
                        string error_str = new StreamReader(stream).ReadToEnd();
                        if (error_str.Contains("\"payLimitRefuse\""))
                            throw new Exception(error_str);
                    }
                    HandleWebException(web_exception);
                }
                throw;
            }
        }

        /// <summary>
        /// Posts a paid order and returns nothing. Success means no exception, and the response
        /// body is only logged. Errors are translated the same way as in CreateOrder.
        /// </summary>
        public void SendOrder(Order order)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/paid-orders");
            request.Method = "POST";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

            request.Headers.Add($"Authorization: Bearer {auth_token}");
            request.Headers.Add($"X-Merchant-ID: {merchant_id}");
            request.Headers.Add($"X-Store-ID: {merchant_store}");
            request.Headers.Add($"X-Cash-ID: {merchant_cash}");

            request.Headers.Add($"Api-Version: {2}");
            request.ContentType = "application/json";
            // This one-minute value replaces the 10-second default set above.
            request.Timeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

            string json = JsonConvert.SerializeObject(order, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

            log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(SendOrder));
            byte[] content = Encoding.UTF8.GetBytes(json);
            request.GetRequestStream().Write(content, 0, content.Length);

            try
            {
                WebResponse response = request.GetResponse();
                string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Dispose();
                log($"Response: {analyzeResponse}", nameof(SendOrder));
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(SendOrder));
                if (exception is WebException web_exception)
                {
                    if (web_exception.Status == WebExceptionStatus.Timeout)
                        throw new Exception("Время ожидания истекло");

                    Stream stream = (exception as WebException).Response?.GetResponseStream();

                    if (stream != null)
                    {
                        string error_str = new StreamReader(stream).ReadToEnd();
                        if (error_str.Contains("\"payLimitRefuse\""))
                            throw new Exception(error_str);
                    }
                    HandleWebException(web_exception);
                }
                throw;
            }
        }

        /// <summary>
        /// Asks the service for a loyalty calculation without binding a customer and returns its
        /// result. Errors are translated as in CreateOrder, but here the error body is also logged.
        /// </summary>
        public AnonOrderResult SendAnonimusOrder(Order order)
        {
            // Only whether a token is present is logged, never its value.
            log($"Auth: {(string.IsNullOrEmpty(auth_token) ? "<empty>" : "***")}", nameof(SendAnonimusOrder));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/loyalty-calculations");
            request.Method = "POST";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

            request.Headers.Add($"Authorization: Bearer {auth_token}");
            request.Headers.Add($"X-Merchant-ID: {merchant_id}");
            request.Headers.Add($"X-Store-ID: {merchant_store}");
            request.Headers.Add($"X-Cash-ID: {merchant_cash}");

            request.Headers.Add($"Api-Version: {2}");
            request.ContentType = "application/json";
            // This one-minute value replaces the 10-second default set above.
            request.Timeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

            string json = JsonConvert.SerializeObject(order, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

            log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(SendAnonimusOrder));
            byte[] content = Encoding.UTF8.GetBytes(json);
            request.GetRequestStream().Write(content, 0, content.Length);

            try
            {
                WebResponse response = request.GetResponse();

                string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log($"Response: {analyzeResponse}", nameof(SendAnonimusOrder));

                AnonOrderResult result = JsonConvert.DeserializeObject<AnonOrderResult>(analyzeResponse);

                response.Dispose();
                return result;
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(SendAnonimusOrder));
                if (exception is WebException web_exception)
                {
                    if (web_exception.Status == WebExceptionStatus.Timeout)
                        throw new Exception("Время ожидания истекло");

                    Stream stream = (exception as WebException).Response?.GetResponseStream();

                    if (stream != null)
                    {
                        string error_str = new StreamReader(stream).ReadToEnd();
                        log(error_str, nameof(SendAnonimusOrder));
                        if (error_str.Contains("\"payLimitRefuse\""))
                            throw new Exception(error_str);
                    }

                    HandleWebException(web_exception);
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the store's current QR value. It returns null both when the call fails and when
        /// the response has no value, so callers cannot tell the two apart.
        /// </summary>
        public string GetQr()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/merchant-settings/qr");
                request.Method = "GET";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                request.Headers.Add($"Authorization: Bearer {auth_token}");
                request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                request.Headers.Add($"X-Store-ID: {merchant_store}");
                request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                request.Headers.Add($"Api-Version: {2}");

                log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}", nameof(GetQr));
                WebResponse response = request.GetResponse();

                string qrAnswer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log($"Response: {qrAnswer}", nameof(GetQr));
                Qr qr = JsonConvert.DeserializeObject<Qr>(qrAnswer);

                response.Dispose();
                // A "null" JSON body deserializes to null, and this null-conditional turns it into
                // a null result instead of an exception.
                return qr?.value;
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(GetQr));
                return null;
            }
        }

        /// <summary>
        /// Lists orders. Any failure, including a parse error, is logged and returns null rather
        /// than throwing.
        /// </summary>
        public Order[] GetOrders()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/orders");
                request.Method = "GET";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                request.Headers.Add($"Authorization: Bearer {auth_token}");
                request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                request.Headers.Add($"X-Store-ID: {merchant_store}");
                request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                request.Headers.Add($"Api-Version: {2}");

                log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}", nameof(GetOrders));
                WebResponse response = request.GetResponse();

                string qrAnswer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log($"Response: {qrAnswer}", nameof(GetOrders));
                Order[] orders = JsonConvert.DeserializeObject<Order[]>(qrAnswer);

                response.Dispose();
                return orders;
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(GetOrders));
                return null;
            }
        }

        /// <summary>
        /// Fetches one order. The id is appended to the path unescaped.
        /// </summary>
        public Order GetOrder(string id, bool throw_exception = true)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/orders/" + id);
                request.Method = "GET";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                request.Headers.Add($"Authorization: Bearer {auth_token}");
                request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                request.Headers.Add($"X-Store-ID: {merchant_store}");
                request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                request.Headers.Add($"Api-Version: {2}");

                log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}", nameof(GetOrder));
                WebResponse response = request.GetResponse();

                string qrAnswer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log($"Response: {qrAnswer}", nameof(GetOrder));
                Order order = JsonConvert.DeserializeObject<Order>(qrAnswer);

                response.Dispose();
                return order;
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(GetOrder));
                // With throw_exception, an HTTP error that has a body is rethrown as an exception
                // whose message is that body, and other failures are rethrown as they are. Without
                // it, every failure returns null.
                if (exception is WebException web_exception)
                {
                    Stream stream = web_exception.Response?.GetResponseStream();

                    if (stream != null)
                    {
                        if (throw_exception)
                            throw new Exception(new StreamReader(stream).ReadToEnd());
                    }
                }
                if (throw_exception) throw;
                return null;
            }
        }

        /// <summary>
        /// Deleting is done as a reverse of amount 0. It reports false when the response is empty
        /// or has status "FAIL". HTTP errors are not turned into false: ReverseOrder throws them,
        /// so this method can throw too.
        /// </summary>
        public bool DeleteOrder(string id)
        {
            log($"Delete order '{id}'", nameof(DeleteOrder));
            RefunResponse response = ReverseOrder(id, 0);
            if (response == null || response.status == "FAIL") return false;
            return true;
        }

        /// <summary>
        /// Reverses an order for the given amount. The anonymous body is sent as
        /// {"amount":..,"orderId":..}. An HTTP error with a body is thrown as an exception carrying
        /// the raw body. Other failures are rethrown unchanged, without the connection-error
        /// translation.
        /// </summary>
        public RefunResponse ReverseOrder(string id, decimal amount)
        {
            try
            {
                log($"Order: {id} on {amount}", nameof(ReverseOrder));

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/reverses/");
                request.Method = "POST";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                request.Headers.Add($"Authorization: Bearer {auth_token}");
                request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                request.Headers.Add($"X-Store-ID: {merchant_store}");
                request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                request.Headers.Add($"Api-Version: {2}");
                request.ContentType = "application/json";

                var data = new { amount = amount, orderId = id };

                string json = JsonConvert.SerializeObject(data, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

                log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(ReverseOrder));
                byte[] content = Encoding.UTF8.GetBytes(json);
                request.GetRequestStream().Write(content, 0, content.Length);

                WebResponse response = request.GetResponse();
                string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log($"Response: {analyzeResponse}", nameof(ReverseOrder));
                RefunResponse result = JsonConvert.DeserializeObject<RefunResponse>(analyzeResponse);
                response.Dispose();
                return result;
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(ReverseOrder));
                if (exception is WebException web_exception)
                {
                    Stream stream = (exception as WebException).Response?.GetResponseStream();

                    if (stream != null)
                    {
                        throw new Exception(new StreamReader(stream).ReadToEnd());
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Refunds the given amount for an order, with the same body shape as ReverseOrder. An
        /// error body is thrown as its raw text. Only when there is no body can a name-resolution
        /// failure become the connection message.
        /// </summary>
        public RefunResponse Refund(string id, decimal amount)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/refunds/");
                request.Method = "POST";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                request.Headers.Add($"Authorization: Bearer {auth_token}");
                request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                request.Headers.Add($"X-Store-ID: {merchant_store}");
                request.Headers.Add($"X-Cash-ID: {merchant_cash}");
                request.Headers.Add($"Api-Version: {2}");
                request.ContentType = "application/json";

                var data = new { amount = amount, orderId = id };

                string json = JsonConvert.SerializeObject(data, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

                log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(Refund));
                byte[] content = Encoding.UTF8.GetBytes(json);
                request.GetRequestStream().Write(content, 0, content.Length);
                WebResponse response = request.GetResponse();
                string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log($"Response: {analyzeResponse}", nameof(Refund));
                RefunResponse result = JsonConvert.DeserializeObject<RefunResponse>(analyzeResponse);
                response.Dispose();
                return result;
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(Refund));
                if (exception is WebException web_exception)
                {
                    Stream stream = (exception as WebException).Response?.GetResponseStream();

                    if (stream != null)
                    {
                        throw new Exception(new StreamReader(stream).ReadToEnd());
                    }

                    HandleWebException(web_exception);
                }
                throw;
            }
        }

        /// <summary>
        /// Replaces the store QR. Every failure is swallowed and only logged. The outer catch
        /// exists to absorb the connection exception that HandleWebException throws from the inner
        /// catch, so callers never see an error.
        /// </summary>
        public void UpdateQr(string qRCode)
        {
            try
            {
                log("UpdateQr", nameof(UpdateQr));

                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/merchant-settings/qr");
                    request.Method = "PUT";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                    request.Headers.Add($"Authorization: Bearer {auth_token}");
                    request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                    request.Headers.Add($"X-Store-ID: {merchant_store}");
                    request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                    request.Headers.Add($"Api-Version: {2}");
                    request.ContentType = "application/json";

                    var data = new { type = "qr", value = qRCode };

                    string json = JsonConvert.SerializeObject(data, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                    log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(UpdateQr));
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    request.GetRequestStream().Write(content, 0, content.Length);
                    WebResponse response = request.GetResponse();
                    string qrAnswer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    response.Dispose();
                    log($"Response: {qrAnswer}", nameof(UpdateQr));
                }
                catch (Exception exception)
                {
                    log($"Error. {exception.ToString()}", nameof(UpdateQr));
                    if (exception is WebException web_exception)
                    {
                        Stream stream = (exception as WebException).Response?.GetResponseStream();

                        if (stream != null)
                        {
                            new StreamReader(stream).ReadToEnd();
                        }

                        HandleWebException(web_exception);
                    }
                }
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(UpdateQr));
            }
        }

        /// <summary>
        /// Heartbeat tick. It also reports the plugin version through the extra header below. All
        /// errors, including the one HandleWebException throws, stay inside this handler, so a
        /// failed beat never reaches the caller and the next tick still fires.
        /// </summary>
        private void OnRefreshTimeout(Object sender, ElapsedEventArgs elapsedArgs)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/heartbeat/");
                request.Method = "PUT";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                request.Headers.Add($"Authorization: Bearer {auth_token}");
                request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                request.Headers.Add($"X-Store-ID: {merchant_store}");
                request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                request.Headers.Add($"Api-Version: {2}");
                request.Headers.Add($"plugin-version: {version}");

                log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}", nameof(OnRefreshTimeout));
                WebResponse response = request.GetResponse();

                string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Dispose();
                log($"Response: {analyzeResponse}", nameof(OnRefreshTimeout));
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(OnRefreshTimeout));
                if (exception is WebException web_exception)
                {
                    Stream stream = (exception as WebException).Response?.GetResponseStream();

                    if (stream != null)
                    {
                        new StreamReader(stream).ReadToEnd();
                    }

                    HandleWebException(web_exception);
                }
            }
        }

        /// <summary>
        /// Stops further heartbeats. A tick already running on the pool is not waited for.
        /// </summary>
        public void Dispose()
        {
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
        }

        /// <summary>
        /// Tells the service the fiscal receipt for an order was printed. True means the POST
        /// succeeded. An HTTP or service failure returns false with error left null. error is set
        /// only when the connection exception from HandleWebException reaches the outer catch.
        /// </summary>
        public bool FiscalCheckOrderPrint(string id, out string error)
        {
            try
            {
                error = null;
                log($"SelnorenOrder: {id}", nameof(FiscalCheckOrderPrint));

                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + $"/orders/{id}/actions/fiscal-check-printed");
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                    request.Headers.Add($"Authorization: Bearer {auth_token}");
                    request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                    request.Headers.Add($"X-Store-ID: {merchant_store}");
                    request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                    request.Headers.Add($"Api-Version: {2}");
                    request.ContentType = "application/json";
                    log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}", nameof(FiscalCheckOrderPrint));

                    WebResponse response = request.GetResponse();

                    string qrAnswer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log($"Response: {qrAnswer}", nameof(FiscalCheckOrderPrint));
                    response.Dispose();
                    return true;
                }
                catch (Exception exception)
                {
                    log($"Error. {exception.ToString()}", nameof(FiscalCheckOrderPrint));
                    if (exception is WebException web_exception)
                    {
                        Stream stream = (exception as WebException).Response?.GetResponseStream();

                        if (stream != null)
                        {
                            new StreamReader(stream).ReadToEnd();
                        }
                        HandleWebException(web_exception);
                    }
                    return false;
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Turns a name-resolution failure into a cashier-facing message about missing internet. It
        /// matches on the exception's text, so it only fires when the framework produces messages
        /// in that language. Every other WebException returns without throwing.
        /// </summary>
        void HandleWebException(WebException exception)
        {
            if (exception.Message.Contains("Невозможно разрешить"))
            {
                log($"WebException. {exception.ToString()}", nameof(HandleWebException));
                throw new Exception("Отсутствует соединение с сервисом SelnoRen — проверьте подключение интернета к кассе. \r\nЕсли нет интернета(красный круг справа наверху) - восстановите интернет на кассе и попробуйте снова.");
            }
        }

        /// <summary>
        /// Closes an order with the paid sum and never throws: any failure is logged and reported
        /// as false.
        /// </summary>
        public bool CloseOrder(string id, decimal sum)
        {
            log($"SelnorenOrder: {id} on sum {sum}", nameof(CloseOrder));

            try
            {
                return TryCloseOrder(id, sum);
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(CloseOrder));
                return false;
            }
        }

        /// <summary>
        /// Up to 5 attempts. Only an "already locked" reply triggers a retry, after a 10-second
        /// wait, so the caller can be blocked for about 50 seconds. "already closed" counts as
        /// success. Any other error, or an error with no body, ends the attempts at once with
        /// false.
        /// </summary>
        private bool TryCloseOrder(string id, decimal sum)
        {
            int tryCount = 0;
            do
            {
                try
                {
                    // A new request is built on every attempt because an HttpWebRequest cannot be
                    // sent twice.
                    var request = CreateCloseOrderRequest(id, sum);
                    return IsOrderClosed(request);
                }
                catch (Exception exception)
                {
                    log($"Error. {exception.ToString()}", nameof(TryCloseOrder));
                    if (exception is WebException web_exception)
                    {
                        // Disposing the error stream here releases the connection before the
                        // thread sleeps for the retry.
                        using (Stream stream = web_exception.Response?.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                string exceptionDescription = new StreamReader(stream).ReadToEnd();
                                log($"WebException: {exceptionDescription}", nameof(TryCloseOrder));

                                if (exceptionDescription.Contains("already closed"))
                                {
                                    log("Order already closed", nameof(TryCloseOrder));
                                    return true;
                                }

                                if (exceptionDescription.Contains("already locked"))
                                {
                                    log("Order already locked. Wait 10 sec", nameof(TryCloseOrder));
                                    tryCount++;
                                    Thread.Sleep(10000);
                                    // In a do-while, continue jumps to the tryCount check, so the
                                    // fifth locked reply exits the loop and returns false.
                                    continue;
                                }
                            }
                        }
                    }

                    return false;
                }
            } while (tryCount < 5);

            return false;
        }

        /// <summary>
        /// Builds the close request and writes its body {"paid": sum}. Because the body is already
        /// written here, connection failures surface at this point and are handled by
        /// TryCloseOrder's catch.
        /// </summary>
        private HttpWebRequest CreateCloseOrderRequest(string id, decimal sum)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + $"/orders/{id}/actions/close");
            request.Method = "POST";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

            request.Headers.Add($"Authorization: Bearer {auth_token}");
            request.Headers.Add($"X-Merchant-ID: {merchant_id}");
            request.Headers.Add($"X-Store-ID: {merchant_store}");
            request.Headers.Add($"X-Cash-ID: {merchant_cash}");

            request.Headers.Add($"Api-Version: {2}");
            request.ContentType = "application/json";

            string json = JsonConvert.SerializeObject(new { paid = sum }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

            log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(CreateCloseOrderRequest));
            byte[] content = Encoding.UTF8.GetBytes(json);
            request.GetRequestStream().Write(content, 0, content.Length);

            return request;
        }

        /// <summary>
        /// An order counts as closed only if the service shows a selnorenDiscount or paid amount above
        /// zero. A successful reply with both at zero yields false, and it is not retried.
        /// </summary>
        private bool IsOrderClosed(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string analyzeResponse = reader.ReadToEnd();
                    log($"CloseOrder Response: {analyzeResponse}", nameof(IsOrderClosed));
                    Order result = JsonConvert.DeserializeObject<Order>(analyzeResponse);
                    // This status is only logged and does not affect the result.
                    log($"Order status: {result.OrderStatus}", nameof(IsOrderClosed));
                    return result.selnorenDiscount > 0 || result.paid > 0;
                }
            }
        }

        /// <summary>
        /// Sends the whole order to /orders/{Id}. HTTP failures are logged and swallowed, so the
        /// caller gets no signal that the update failed. Errors while writing the body still
        /// propagate.
        /// </summary>
        public void Update(Order order)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/orders/" + order.Id);
            request.Method = "PUT";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

            request.Headers.Add($"Authorization: Bearer {auth_token}");
            request.Headers.Add($"X-Merchant-ID: {merchant_id}");
            request.Headers.Add($"X-Store-ID: {merchant_store}");
            request.Headers.Add($"X-Cash-ID: {merchant_cash}");

            request.Headers.Add($"Api-Version: {2}");
            request.ContentType = "application/json";

            // Three minutes replaces the 10-second default, which is the longest wait of any call
            // here.
            request.Timeout = (int)TimeSpan.FromMinutes(3).TotalMilliseconds;

            string json = JsonConvert.SerializeObject(order, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });

            log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(Update));
            byte[] content = Encoding.UTF8.GetBytes(json);
            request.GetRequestStream().Write(content, 0, content.Length);

            try
            {
                WebResponse response = request.GetResponse();
                string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log($"Response: {analyzeResponse}", nameof(Update));
                response.Dispose();
            }
            catch (Exception exception)
            {
                log($"Error. {exception.ToString()}", nameof(Update));
                if (exception is WebException web_exception)
                {
                    Stream stream = (exception as WebException).Response?.GetResponseStream();

                    if (stream != null)
                    {
                        new StreamReader(stream).ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Binds a customer to a POS order by phone, pass or both. On success it returns the
        /// service result with message null. On any failure it returns null, and message holds the
        /// service's "description", the raw error body, or the exception text.
        /// </summary>
        public SetWriteoffResponse BindCustomer(string order_id, string wallet_id, string phone, Guid? parentOrderId, out string message)
        {
            message = null;
            try
            {
                log($"OrderId: {order_id}. ParentOrderId: {parentOrderId?.ToString() ?? "<NULL>"}", nameof(BindCustomer));
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/pos-orders/" + order_id + $"/customer-bindings");
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                    request.Headers.Add($"Authorization: Bearer {auth_token}");
                    request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                    request.Headers.Add($"X-Store-ID: {merchant_store}");
                    request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                    request.Headers.Add($"Api-Version: {2}");
                    request.ContentType = "application/json";

                    BindRequest body = new BindRequest();
                    if (!string.IsNullOrEmpty(phone))
                        body.phone = phone?.Replace("+", "");
                    if (!String.IsNullOrEmpty(wallet_id))
                        body.passId = long.Parse(wallet_id);
                    body.parentOrderRef = parentOrderId?.ToString();
                    // Null members are left out, so a missing phone or parentOrderRef is absent
                    // from the JSON rather than sent as null.
                    string json = JsonConvert.SerializeObject(body, new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(BindCustomer));
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    request.GetRequestStream().Write(content, 0, content.Length);
                    WebResponse response = request.GetResponse();
                    string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log($"Response: {analyzeResponse}", nameof(BindCustomer));
                    SetWriteoffResponse result = JsonConvert.DeserializeObject<SetWriteoffResponse>(analyzeResponse);
                    response.Dispose();
                    return result;
                }
                catch (Exception exception)
                {
                    log($"Error. {exception.ToString()}", nameof(BindCustomer));
                    if (exception is WebException)
                    {
                        Stream stream = (exception as WebException).Response?.GetResponseStream();

                        if (stream != null)
                        {
                            message = new StreamReader(stream).ReadToEnd();
                            try
                            {
                                // If the body is not JSON or has no "description", message keeps
                                // the raw body. Parse errors are ignored on purpose.
                                JObject joe = JObject.Parse(message);
                                message = (string)joe["description"] ?? message;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        message = exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log($"Error. {message}", nameof(BindCustomer));
            }
            return null;
        }

        /// <summary>
        /// Same request body as BindCustomer, but without an order ID. It returns the bindings for
        /// all child orders under the parent, and failures are reported the same way through
        /// message.
        /// </summary>
        public CustomerBindings GetCustomerMultiBindings(string wallet_id, string phone, Guid? parentOrderId, out string message)
        {
            message = null;
            try
            {
                log("", nameof(GetCustomerMultiBindings));
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + $"/customer-multi-bindings");
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                    request.Headers.Add($"Authorization: Bearer {auth_token}");
                    request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                    request.Headers.Add($"X-Store-ID: {merchant_store}");
                    request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                    request.Headers.Add($"Api-Version: {2}");
                    request.ContentType = "application/json";

                    BindRequest body = new BindRequest();
                    if (!string.IsNullOrEmpty(phone))
                        body.phone = phone?.Replace("+", "");
                    if (!String.IsNullOrEmpty(wallet_id))
                        body.passId = long.Parse(wallet_id);
                    body.parentOrderRef = parentOrderId?.ToString();
                    string json = JsonConvert.SerializeObject(body, new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(GetCustomerMultiBindings));
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    request.GetRequestStream().Write(content, 0, content.Length);
                    WebResponse response = request.GetResponse();
                    string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log($"Response: {analyzeResponse}", nameof(GetCustomerMultiBindings));
                    CustomerBindings result = JsonConvert.DeserializeObject<CustomerBindings>(analyzeResponse);
                    response.Dispose();
                    return result;
                }
                catch (Exception exception)
                {
                    log($"Error. {exception.ToString()}", nameof(GetCustomerMultiBindings));
                    if (exception is WebException)
                    {
                        Stream stream = (exception as WebException).Response?.GetResponseStream();

                        if (stream != null)
                        {
                            message = new StreamReader(stream).ReadToEnd();
                            try
                            {
                                JObject joe = JObject.Parse(message);
                                message = (string)joe["description"] ?? message;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        message = exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log($"Error. {message}", nameof(GetCustomerMultiBindings));
            }
            return null;
        }

        /// <summary>
        /// Asks the service to recalculate an order for a points write-off. write_off_amount is
        /// sent as "redeem". Unlike the binding calls, message carries the raw error body without
        /// extracting "description".
        /// </summary>
        public SetWriteoffResponse SetWriteOffAmount(string order_id, int write_off_amount, out string message)
        {
            message = null;
            try
            {
                log($"Order: {order_id}. Amount: {write_off_amount}", nameof(SetWriteOffAmount));
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/pos-orders/" + order_id + $"/actions/points-recalculate");
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                    request.Headers.Add($"Authorization: Bearer {auth_token}");
                    request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                    request.Headers.Add($"X-Store-ID: {merchant_store}");
                    request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                    request.Headers.Add($"Api-Version: {2}");
                    request.ContentType = "application/json";

                    string json = JsonConvert.SerializeObject(new { redeem = write_off_amount }, new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(SetWriteOffAmount));
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    request.GetRequestStream().Write(content, 0, content.Length);
                    WebResponse response = request.GetResponse();
                    string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log($"Response: {analyzeResponse}", nameof(SetWriteOffAmount));
                    SetWriteoffResponse result = JsonConvert.DeserializeObject<SetWriteoffResponse>(analyzeResponse);
                    message = null;
                    response.Dispose();
                    return result;
                }
                catch (Exception exception)
                {
                    log($"Error: {exception.ToString()}", nameof(SetWriteOffAmount));
                    if (exception is WebException)
                    {
                        Stream stream = (exception as WebException).Response?.GetResponseStream();

                        if (stream != null)
                        {
                            message = new StreamReader(stream).ReadToEnd();
                        }
                    }
                    else
                    {
                        message = exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log($"Error. {message}", nameof(SetWriteOffAmount));
            }
            return null;
        }

        /// <summary>
        /// Marks a POS order closed with the paid sum. There is no return value, so callers learn
        /// of a failure only through message. A network error with no response body leaves message
        /// null, the same as success.
        /// </summary>
        public void MarkClosed(decimal sum, string order_id, out string message)
        {
            message = null;
            try
            {
                log($"OrderId: {order_id}. Sum: {sum}", nameof(MarkClosed));
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/pos-orders/" + order_id + $"/actions/mark-as-closed");
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                    request.Headers.Add($"Authorization: Bearer {auth_token}");
                    request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                    request.Headers.Add($"X-Store-ID: {merchant_store}");
                    request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                    request.Headers.Add($"Api-Version: {2}");
                    request.ContentType = "application/json";

                    string json = JsonConvert.SerializeObject(new { paid = sum }, new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(MarkClosed));
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    request.GetRequestStream().Write(content, 0, content.Length);
                    WebResponse response = request.GetResponse();
                    string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log($"Response: {analyzeResponse}", nameof(MarkClosed));
                    // The response is parsed only to make sure it is valid JSON. A parse failure
                    // lands in the catch and sets message.
                    SetWriteoffResponse result = JsonConvert.DeserializeObject<SetWriteoffResponse>(analyzeResponse);
                    message = null;
                    response.Dispose();
                    return;
                }
                catch (Exception exception)
                {
                    log($"Error: {exception.ToString()}", nameof(MarkClosed));
                    if (exception is WebException)
                    {
                        Stream stream = (exception as WebException).Response?.GetResponseStream();

                        if (stream != null)
                        {
                            message = new StreamReader(stream).ReadToEnd();
                        }
                    }
                    else
                    {
                        message = exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log($"Error. {message}", nameof(MarkClosed));
            }
            return;
        }

        /// <summary>
        /// Recalculates points across all orders under a parent order. The parent ID is sent as
        /// given, in "parentOrderRef", with "redeem" holding the amount. Failures come back as null
        /// plus the raw error body or exception text in message.
        /// </summary>
        public CustomerBindings LoyaltyMultiCalculations(string parent_order_id, int write_off_amount, out string message)
        {
            message = null;
            try
            {
                log($"ParentOrder: {parent_order_id}. Amount: {write_off_amount}", nameof(LoyaltyMultiCalculations));
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/loyalty-multi-calculations");
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                    request.Headers.Add($"Authorization: Bearer {auth_token}");
                    request.Headers.Add($"X-Merchant-ID: {merchant_id}");
                    request.Headers.Add($"X-Store-ID: {merchant_store}");
                    request.Headers.Add($"X-Cash-ID: {merchant_cash}");

                    request.Headers.Add($"Api-Version: {2}");
                    request.ContentType = "application/json";

                    string json = JsonConvert.SerializeObject(new { parentOrderRef = parent_order_id, redeem = write_off_amount }, new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    log($"Request ({request.Method}) to: {request.RequestUri?.ToString()}\r\n{json}", nameof(LoyaltyMultiCalculations));
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    request.GetRequestStream().Write(content, 0, content.Length);
                    WebResponse response = request.GetResponse();
                    string analyzeResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log($"Response: {analyzeResponse}", nameof(LoyaltyMultiCalculations));
                    CustomerBindings result = JsonConvert.DeserializeObject<CustomerBindings>(analyzeResponse);
                    message = null;
                    response.Dispose();
                    return result;
                }
                catch (Exception exception)
                {
                    log($"Error: {exception.ToString()}", nameof(LoyaltyMultiCalculations));
                    if (exception is WebException)
                    {
                        Stream stream = (exception as WebException).Response?.GetResponseStream();

                        if (stream != null)
                        {
                            message = new StreamReader(stream).ReadToEnd();
                        }
                    }
                    else
                    {
                        message = exception.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log($"Error. {message}", nameof(LoyaltyMultiCalculations));
            }
            return null;
        }

        /// <summary>
        /// Response of the multi-binding and multi-calculation calls: one write-off result per
        /// child order.
        /// </summary>
        public class CustomerBindings
        {
            public List<SetWriteoffResponse> orders { get; set; }
        }
    }
}
