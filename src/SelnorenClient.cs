/*
 * Wraps an order and loyalty HTTP service behind synchronous methods. Each method builds its own
 * HttpWebRequest to _baseUrl plus a path, sends the same bearer token, merchant, store, cash and
 * Api-Version headers, writes camel-cased JSON from Newtonsoft.Json and deserializes the reply. A
 * System.Timers.Timer started in the constructor sends a PUT heartbeat every heartbeat seconds on
 * a thread-pool thread until Dispose stops it, and it reads the same public credential fields as
 * the other calls. Failure handling differs by method: some throw the server's error body as the
 * exception message, some return null or false, and the customer and points methods report
 * failures through an out message. HandleWebException is the shared step that turns one
 * name-resolution error text into a fixed connection message, and order closing retries while the
 * server reports the order as locked.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Timers;

namespace TalsaDex
{
    /// <summary>
    /// Besides the timer, the only state is the base address, the logger, the version and the four
    /// credential fields. Every request reads these afresh, so the public methods do not depend on
    /// one another and can be called in any order after construction.
    /// </summary>
    public class SelnorenClient : IDisposable
    {
        /// <summary>
        /// AutoReset makes OnRefreshTimeout fire again and again from construction until Dispose.
        /// Its Elapsed handler runs on a thread-pool thread, so a heartbeat can run at the same
        /// time as a call made on the caller's thread.
        /// </summary>
        private System.Timers.Timer _refreshTimer;

        /// <summary>
        /// Holds only the scheme, host and port, with no trailing slash. Each endpoint path starts
        /// with '/' and is joined on by string concatenation, and path segments such as order ids
        /// are inserted without escaping.
        /// </summary>
        private string _baseUrl;
        /// <summary>
        /// Called as (message, source), where source is a method name. Request and response bodies
        /// are passed to it in full, but the token is never passed to it.
        /// </summary>
        private readonly Action<string, string> log;
        /// <summary>
        /// Used only by the heartbeat, which sends it as the plugin-version header, and by the
        /// constructor's log line.
        /// </summary>
        private readonly string version;
        /// <summary>
        /// The four credential fields are public and are read each time a request is built. A new
        /// value therefore takes effect on the next call and the next heartbeat without creating a
        /// new client.
        /// </summary>
        public string auth_token;
        public string merchant_id;
        public string merchant_store;
        public string merchant_cash;


        /// <summary>
        /// Stores the credentials, starts the heartbeat, builds the base address, logs the settings
        /// without the token, and adds a certificate check. The timer starts before the logger is
        /// stored, but its first tick comes only after one full interval.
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
            // heartbeat is in seconds: 30 gives an Interval of 30000 ms. System.Timers.Timer
            // rejects an Interval of zero or less with ArgumentException, so a non-positive
            // heartbeat makes the constructor throw.
            _refreshTimer.Interval = TimeSpan.FromSeconds(heartbeat).TotalMilliseconds;
            _refreshTimer.Elapsed += OnRefreshTimeout;
            _refreshTimer.Start();
            this.log = log;
            _baseUrl = string.Format("https://{0}:{1}", host, port);
            log("New SelnorenClient (Host: " + host + ", Port: " + port + ", Version: " + version + ", MerchantId: " + merchant_id + ", MerchantStore: " + merchant_store + ", MerchantCash: " + merchant_cash + ")", nameof(SelnorenClient));
            // The callback is added to the process-wide ServicePointManager, so it affects every
            // HttpWebRequest in the process and not only this client. It accepts a certificate
            // only when SslPolicyErrors is None. Each new client adds one more handler, and
            // Dispose does not remove it.
            ServicePointManager.ServerCertificateValidationCallback += ((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });
        }

        /// <summary>
        /// Keeps classifyDnsBeforeSend off, so a DNS failure while the request stream is being
        /// opened comes out as the raw WebException.
        /// </summary>
        public Order CreateOrder(Order order, TimeSpan timeout, bool pos_order)
        {
            return CreateOrder(order, timeout, pos_order, false);
        }

        /// <summary>
        /// pos_order picks both the path and the shape of the result. When true, the order is
        /// posted to /pos-orders and the caller's own order object is returned with only Id set
        /// from the reply's orderId. When false, it is posted to /orders and the reply is returned
        /// as a new Order. The timeout argument decides the limit: 30 seconds becomes a Timeout of
        /// 30000.
        /// </summary>
        public Order CreateOrder(Order order, TimeSpan timeout, bool pos_order, bool classifyDnsBeforeSend)
        {
            var url = _baseUrl + (pos_order ? "/pos-orders" : "/orders");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            // Overwritten a few lines below by timeout, so this 10-second value never applies
            // here.
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
            request.Headers.Add("Authorization: Bearer " + auth_token);
            request.Headers.Add("X-Merchant-ID: " + merchant_id);
            request.Headers.Add("X-Store-ID: " + merchant_store);
            request.Headers.Add("X-Cash-ID: " + merchant_cash);
            request.Headers.Add("Api-Version: 2");
            request.ContentType = "application/json";
            request.Timeout = (int)timeout.TotalMilliseconds;

            // CamelCasePropertyNamesContractResolver lowercases the first letter of each property
            // name, so a property named Id is sent as id. Null properties are still written, as
            // JSON null.
            var json = JsonConvert.SerializeObject(order, new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
            log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, "CreateOrder");
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // Opening the stream is the first point where a DNS failure shows up, before any byte
            // of the body is written.
            Stream requestStream;
            try
            {
                requestStream = request.GetRequestStream();
            }
            catch (WebException exception) when (classifyDnsBeforeSend && pos_order &&
                                                 exception.Status == WebExceptionStatus.NameResolutionFailure &&
                                                 exception.Response == null)
            {
                // The filter passes only when the caller opted in, the target is /pos-orders, host
                // name resolution failed and no response exists. PosCreateDnsNotSentException
                // therefore marks a create that never reached the server, and it carries the
                // WebException. Any other failure at this step propagates unchanged and unlogged,
                // because this try has no other handler.
                throw new PosCreateDnsNotSentException(exception);
            }
            // The write sits outside both try blocks, so a failure while the body is being sent
            // propagates as is and is not logged here.
            requestStream.Write(bytes, 0, bytes.Length);

            try
            {
                // GetResponse throws WebException for non-success HTTP statuses as well as for
                // transport failures, so every error the server returns ends up in the catch
                // below.
                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log("Response: " + result, "CreateOrder");
                // A reply body of "null" deserializes to null. In the pos branch, reading orderId
                // then throws NullReferenceException; the catch logs it and rethrows it unchanged,
                // because it is not a WebException.
                var newOrder = JsonConvert.DeserializeObject<Order>(result);
                response.Dispose();
                if (pos_order)
                {
                    order.Id = newOrder.orderId;
                    return order;
                }
                return newOrder;
            }
            catch (Exception ex)
            {
                // The order of translation matters. A timeout gives a fixed Russian message
                // whatever the body holds; next, a readable error body is thrown as text; next,
                // HandleWebException may throw its connection message; anything left is rethrown
                // by throw with its original stack.
                log("Error. " + ex.ToString(), "CreateOrder");
                if (ex is WebException web)
                {
                    if (web.Status == WebExceptionStatus.Timeout)
                    {
                        throw new Exception("Время ожидания истекло");
                    }
                    // Response exists only when the server answered. For a DNS or connect failure
                    // it is null, and control goes straight to HandleWebException.
                    var responseStream = web.Response?.GetResponseStream();
                    if (responseStream != null)
                    {
                        var errorBody = new StreamReader(responseStream).ReadToEnd();
                        // Any error body that can be read is thrown as
                        // the exception message. HandleWebException is therefore reached only when
                        // the failed response had no body.
                        throw new Exception(errorBody);
                    }

                    HandleWebException(web);
                }
                throw;
            }
        }

        /// <summary>
        /// Posts a paid order to /paid-orders and returns nothing, so success is only the absence
        /// of an exception. The reply body is logged but not parsed. Failures go through the same
        /// chain as CreateOrder: the timeout message, then the error body, then HandleWebException,
        /// then a rethrow.
        /// </summary>
        public void SendOrder(Order order)
        {
            var url = _baseUrl + "/paid-orders";
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
            request.Headers.Add("Authorization: Bearer " + auth_token);
            request.Headers.Add("X-Merchant-ID: " + merchant_id);
            request.Headers.Add("X-Store-ID: " + merchant_store);
            request.Headers.Add("X-Cash-ID: " + merchant_cash);
            request.Headers.Add("Api-Version: 2");
            request.ContentType = "application/json";
            // One minute replaces the 10-second value set above.
            request.Timeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            var json = JsonConvert.SerializeObject(order, new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
            log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, "SendOrder");
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // The stream is opened and the body written before the try, so connection or DNS
            // failures at this step bypass the error log and HandleWebException and reach the
            // caller as raw WebException.
            var requestStream = request.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            try
            {
                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Dispose();
                log("Response: " + result, "SendOrder");
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "SendOrder");
                if (ex is WebException web)
                {
                    if (web.Status == WebExceptionStatus.Timeout)
                    {
                        throw new Exception("Время ожидания истекло");
                    }
                    var responseStream = web.Response?.GetResponseStream();
                    if (responseStream != null)
                    {
                        var errorBody = new StreamReader(responseStream).ReadToEnd();
                        throw new Exception(errorBody);
                    }

                    HandleWebException(web);
                }
                throw;
            }

        }

        /// <summary>
        /// Posts the order to /loyalty-calculations and returns the server's calculation as
        /// AnonOrderResult, or null when the reply body is "null". The first log line shows only
        /// whether a token is present, never its value. On failure the error body is logged before
        /// it is thrown as the exception message.
        /// </summary>
        public AnonOrderResult SendAnonimusOrder(Order order)
        {
            log("Auth: " + (string.IsNullOrEmpty(auth_token) ? "<none>" : "***"), "SendAnonimusOrder");
            var url = _baseUrl + "/loyalty-calculations";
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
            request.Headers.Add("Authorization: Bearer " + auth_token);
            request.Headers.Add("X-Merchant-ID: " + merchant_id);
            request.Headers.Add("X-Store-ID: " + merchant_store);
            request.Headers.Add("X-Cash-ID: " + merchant_cash);
            request.Headers.Add("Api-Version: 2");
            request.ContentType = "application/json";
            request.Timeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            var json = JsonConvert.SerializeObject(order, new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
            log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, "SendAnonimusOrder");
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            var requestStream = request.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            try
            {
                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                // A malformed reply makes DeserializeObject throw a Newtonsoft.Json exception. It
                // is not a WebException, so after logging it is rethrown unchanged.
                log("Response: " + result, "SendAnonimusOrder"); var data = JsonConvert.DeserializeObject<AnonOrderResult>(result);
                response.Dispose();
                return data;
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "SendAnonimusOrder");
                if (ex is WebException web)
                {
                    if (web.Status == WebExceptionStatus.Timeout)
                    {
                        throw new Exception("Время ожидания истекло");
                    }
                    // считывание тела ответа 
                    var responseStream = web.Response?.GetResponseStream();
                    if (responseStream != null)
                    {

                        var result = new StreamReader(responseStream).ReadToEnd(); log(result, "SendAnonimusOrder");
                        throw new Exception(result);
                    }

                    HandleWebException(web);
                }
                throw;
            }

        }

        /// <summary>
        /// Reads the stored qr setting from GET /merchant-settings/qr and returns its value field.
        /// Every failure, whether HTTP, network or parsing, is logged and ends in null, as does a
        /// reply body of "null", so a null result does not tell the caller which of these happened.
        /// </summary>
        public string GetQr()
        {
            try
            {
                var url = _baseUrl + "/merchant-settings/qr";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                request.Headers.Add("Authorization: Bearer " + auth_token);
                request.Headers.Add("X-Merchant-ID: " + merchant_id);
                request.Headers.Add("X-Store-ID: " + merchant_store);
                request.Headers.Add("X-Cash-ID: " + merchant_cash);
                request.Headers.Add("Api-Version: 2");
                log("Request (" + request.Method + ") to: " + request.RequestUri, "GetQr");

                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log("Response: " + result, "GetQr");
                var qr = JsonConvert.DeserializeObject<Qr>(result);
                response.Dispose();
                return qr?.value;
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "GetQr");
            }

            return null;
        }

        /// <summary>
        /// Returns null only when the request or the parsing failed. A reply of [] comes back as an
        /// empty array, so "no orders" and "call failed" stay distinct.
        /// </summary>
        public Order[] GetOrders()
        {
            try
            {
                var url = _baseUrl + "/orders";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                request.Headers.Add("Authorization: Bearer " + auth_token);
                request.Headers.Add("X-Merchant-ID: " + merchant_id);
                request.Headers.Add("X-Store-ID: " + merchant_store);
                request.Headers.Add("X-Cash-ID: " + merchant_cash);
                request.Headers.Add("Api-Version: 2");
                log("Request (" + request.Method + ") to: " + request.RequestUri, "GetOrders");

                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log("Response: " + result, "GetOrders");
                var orders = JsonConvert.DeserializeObject<Order[]>(result);
                response.Dispose();
                return orders;
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "GetOrders");
            }

            return null;
        }

        /// <summary>
        /// id is added to the path as is. With throw_exception true, a readable error body becomes
        /// the exception message and any other failure is rethrown. With false, every failure
        /// returns null. Unlike CreateOrder, there is no timeout message and no HandleWebException
        /// step.
        /// </summary>
        public Order GetOrder(string id, bool throw_exception = true)
        {
            try
            {
                var url = _baseUrl + "/orders/" + id;
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                request.Headers.Add("Authorization: Bearer " + auth_token);
                request.Headers.Add("X-Merchant-ID: " + merchant_id);
                request.Headers.Add("X-Store-ID: " + merchant_store);
                request.Headers.Add("X-Cash-ID: " + merchant_cash);
                request.Headers.Add("Api-Version: 2");
                log("Request (" + request.Method + ") to: " + request.RequestUri, "GetOrder");

                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log("Response: " + result, "GetOrder");
                var order = JsonConvert.DeserializeObject<Order>(result);
                response.Dispose();
                return order;
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "GetOrder");
                if (ex is WebException web)
                {
                    var responseStream = web.Response?.GetResponseStream();
                    // нет обработки HandleWebException
                    if (responseStream != null && throw_exception)
                    {
                        throw new Exception(new StreamReader(responseStream).ReadToEnd());
                    }
                }

                if (throw_exception)
                {
                    throw;
                }

                return null;
            }
        }

        /// <summary>
        /// Deletes an order by reversing it with amount 0 through ReverseOrder. It returns false
        /// for a null reply or a status of exactly "FAIL" (the comparison is case-sensitive), and
        /// true for any other status, a null status included. It has no catch, so ReverseOrder's
        /// exceptions reach the caller.
        /// </summary>
        public bool DeleteOrder(string id)
        {
            log("Delete order '" + id + "'", "DeleteOrder");
            var response = ReverseOrder(id, 0);
            if (response == null || response.status == "FAIL")
                return false;

            return true;
        }

        /// <summary>
        /// Posts amount and merchantOrderId to /reverses/ and returns the parsed RefunResponse. On
        /// failure it throws: a readable error body becomes the message, and anything else, such as
        /// a transport failure with no response, is rethrown without going through
        /// HandleWebException.
        /// </summary>
        public RefunResponse ReverseOrder(string id, decimal amount)
        {
            try
            {
                log($"Order: {id} on {amount}", "ReverseOrder");

                var url = _baseUrl + "/reverses/";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                request.Headers.Add("Authorization: Bearer " + auth_token);
                request.Headers.Add("X-Merchant-ID: " + merchant_id);
                request.Headers.Add("X-Store-ID: " + merchant_store);
                request.Headers.Add("X-Cash-ID: " + merchant_cash);
                request.Headers.Add("Api-Version: 2");
                request.ContentType = "application/json";
                // The anonymous type's names are already camel case, so the resolver leaves them
                // unchanged. For id "42" and amount 100.5 the body is
                // {"amount":100.5,"merchantOrderId":"42"}.
                var json = JsonConvert.SerializeObject(new { amount = amount, merchantOrderId = id }, new JsonSerializerSettings
                {
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });
                log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, "ReverseOrder");
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                var requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log("Response: " + result, "ReverseOrder");
                var order = JsonConvert.DeserializeObject<RefunResponse>(result);
                response.Dispose();
                return order;
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "ReverseOrder");
                if (ex is WebException web)
                {
                    var responseStream = web.Response?.GetResponseStream();
                    if (responseStream != null)
                    {
                        throw new Exception(new StreamReader(responseStream).ReadToEnd());
                    }
                }

                throw;
            }
        }



        /// <summary>
        /// Same request shape as ReverseOrder, posted to /refunds/ with amount as the sum to
        /// refund. The only difference on failure is that a WebException without a readable body
        /// goes through HandleWebException before the rethrow.
        /// </summary>
        public RefunResponse Refund(string id, decimal amount)
        {
            try
            {
                var url = _baseUrl + "/refunds/";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                request.Headers.Add("Authorization: Bearer " + auth_token);
                request.Headers.Add("X-Merchant-ID: " + merchant_id);
                request.Headers.Add("X-Store-ID: " + merchant_store);
                request.Headers.Add("X-Cash-ID: " + merchant_cash);
                request.Headers.Add("Api-Version: 2");
                request.ContentType = "application/json";
                var json = JsonConvert.SerializeObject(new { amount = amount, merchantOrderId = id }, new JsonSerializerSettings
                {
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });
                log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, "Refund");
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                var requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log("Response: " + result, "Refund");
                var order = JsonConvert.DeserializeObject<RefunResponse>(result);
                response.Dispose();
                return order;
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "Refund");
                if (ex is WebException web)
                {
                    var responseStream = web.Response?.GetResponseStream();
                    if (responseStream != null)
                    {
                        throw new Exception(new StreamReader(responseStream).ReadToEnd());
                    }
                    HandleWebException(web);
                }
                throw;
            }
        }

        /// <summary>
        /// Stores qRCode as the qr setting with PUT /merchant-settings/qr and never reports failure
        /// to the caller. The inner catch logs and swallows errors, and the connection exception
        /// that HandleWebException may throw is caught and logged by the outer catch.
        /// </summary>
        public void UpdateQr(string qRCode)
        {
            try
            {
                log("UpdateQr", nameof(UpdateQr));
                try
                {
                    var url = _baseUrl + "/merchant-settings/qr";
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "PUT";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                    request.Headers.Add("Authorization: Bearer " + auth_token);
                    request.Headers.Add("X-Merchant-ID: " + merchant_id);
                    request.Headers.Add("X-Store-ID: " + merchant_store);
                    request.Headers.Add("X-Cash-ID: " + merchant_cash);
                    request.Headers.Add("Api-Version: 2");
                    request.ContentType = "application/json";
                    // No NullValueHandling is set here, so a null qRCode is sent as
                    // "settingValue":null rather than left out.
                    var json = JsonConvert.SerializeObject(new { settingName = "qr", settingValue = qRCode }, new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                    });
                    log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, nameof(UpdateQr));
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    var requestStream = request.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    var response = request.GetResponse();
                    var body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    response.Dispose();
                    log("Response: " + body, nameof(UpdateQr));
                }
                catch (Exception ex)
                {
                    log("Error. " + ex.ToString(), nameof(UpdateQr));
                    if (ex is WebException web)
                    {
                        var responseStream = web.Response?.GetResponseStream();
                        if (responseStream != null)
                        {
                            // The error body is read and then dropped; it is neither logged nor
                            // returned.
                            new StreamReader(responseStream).ReadToEnd();
                        }
                        HandleWebException(web);
                    }
                }


            }
            catch (Exception exception)
            {
                log("Error. " + exception.ToString(), nameof(UpdateQr));
            }
        }

        /// <summary>
        /// Sends the current credentials plus the plugin-version header with PUT /heartbeat/ and
        /// logs the reply. The catch logs every failure. The only exception that leaves the handler
        /// is the connection message HandleWebException throws for the name-resolution text.
        /// </summary>
        private void OnRefreshTimeout(object sender, ElapsedEventArgs elapsedArgs)
        {
            try
            {
                var url = _baseUrl + "/heartbeat/";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "PUT";
                request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                request.Headers.Add("Authorization: Bearer " + auth_token);
                request.Headers.Add("X-Merchant-ID: " + merchant_id);
                request.Headers.Add("X-Store-ID: " + merchant_store);
                request.Headers.Add("X-Cash-ID: " + merchant_cash);
                request.Headers.Add("Api-Version: 2");
                request.Headers.Add("plugin-version: " + version);
                log("Request (" + request.Method + ") to: " + request.RequestUri, "OnRefreshTimeout");

                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Dispose();
                log("Response: " + result, "OnRefreshTimeout");
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "OnRefreshTimeout");
                if (ex is WebException web)
                {
                    var responseStream = web.Response?.GetResponseStream();
                    if (responseStream != null)
                    {
                        new StreamReader(responseStream).ReadToEnd();
                    }
                    HandleWebException(web);
                }
            }
        }

        /// <summary>
        /// Stops and releases only the heartbeat timer. Every other method builds its own request,
        /// so they still send requests after Dispose.
        /// </summary>
        public void Dispose()
        {
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
        }

        /// <summary>
        /// Reports that the fiscal check for order id was printed, using a POST with no body to its
        /// fiscal-check-printed action, and returns true on success. On failure it returns false
        /// with error null. The exception is HandleWebException's connection message: it escapes
        /// the inner catch and reaches the outer one, which puts its Message in error.
        /// </summary>
        public bool FiscalCheckOrderPrint(string id, out string error)
        {
            try
            {
                error = null;
                log("SelnorenOrder: " + id, nameof(FiscalCheckOrderPrint));
                try
                {
                    var url = _baseUrl + "/orders/" + id + "/actions/fiscal-check-printed";
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                    request.Headers.Add("Authorization: Bearer " + auth_token);
                    request.Headers.Add("X-Merchant-ID: " + merchant_id);
                    request.Headers.Add("X-Store-ID: " + merchant_store);
                    request.Headers.Add("X-Cash-ID: " + merchant_cash);
                    request.Headers.Add("Api-Version: 2");
                    request.ContentType = "application/json";
                    log("Request (" + request.Method + ") to: " + request.RequestUri, nameof(FiscalCheckOrderPrint));
                    var response = request.GetResponse();
                    var body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log("Response: " + body, nameof(FiscalCheckOrderPrint));
                    response.Dispose();
                    return true;
                }
                catch (Exception ex)
                {
                    log("Error. " + ex.ToString(), nameof(FiscalCheckOrderPrint));
                    if (ex is WebException web)
                    {
                        var responseStream = web.Response?.GetResponseStream();
                        if (responseStream != null)
                        {
                            new StreamReader(responseStream).ReadToEnd();
                        }
                        HandleWebException(web);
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
        /// Handles only one kind of failure. When the exception text contains the fixed Russian
        /// fragment, it logs the exception and throws a new Exception with a fixed message asking
        /// the operator to restore the register's internet connection and try again. For any other
        /// text it returns normally, and the caller decides what happens next, usually a rethrow of
        /// the original.
        /// </summary>
        private void HandleWebException(WebException exception)
        {
            if (exception.Message.Contains("Невозможно разрешить"))
            {
                log("WebException. " + exception.ToString(), nameof(HandleWebException));
                throw new Exception("Отсутствует соединение с сервисом SelnoRen — проверьте подключение интернета к кассе. \r\nЕсли нет интернета(красный круг справа наверху) - восстановите интернет на кассе и попробуйте снова.");
            }
        }

        /// <summary>
        /// Closes an order with the paid sum. It returns TryCloseOrder's result and turns any
        /// exception that escapes it into false after logging. While the server keeps reporting the
        /// order as locked, the calling thread can block for about 50 seconds.
        /// </summary>
        public bool CloseOrder(string id, decimal sum)
        {
            log($"SelnorenOrder: {id} on sum {sum}", nameof(CloseOrder));
            try
            {
                return TryCloseOrder(id, sum);
            }
            catch (Exception e)
            {
                log("Error. " + e.ToString(), nameof(CloseOrder));
                return false;
            }
        }

        /// <summary>
        /// Tries the close up to five times. A success reply returns IsOrderClosed's money check;
        /// an error body containing "already closed" counts as success; "already locked" waits 10
        /// seconds and tries again; any other failure returns false at once. With five locked
        /// replies, count climbs from 1 to 5 with a sleep after each, the test 5 &lt; 5 fails, and
        /// false comes back after five requests and 50 seconds of waiting.
        /// </summary>
        private bool TryCloseOrder(string id, decimal sum)
        {
            var count = 0;
            do
            {
                try
                {
                    // A new request is built on each attempt because an HttpWebRequest can be sent
                    // only once. Building it also sends the body, so DNS and connection failures
                    // land in this catch with no response and return false.
                    var request = CreateCloseOrderRequest(id, sum);
                    return IsOrderClosed(request);
                }
                catch (Exception e)
                {
                    log("Error. " + e.ToString(), nameof(TryCloseOrder));
                    if (e is WebException web)
                    {
                        // The using disposes the response stream before continue jumps to the loop
                        // test, so each retry starts with the previous error stream closed.
                        using (var responseStream = web.Response?.GetResponseStream())
                        {
                            if (responseStream != null)
                            {
                                var text = new StreamReader(responseStream).ReadToEnd();
                                log("WebException: " + text, nameof(TryCloseOrder));
                                // Both checks are case-sensitive substring tests on the raw body
                                // text, and the locked check runs only when the closed check does
                                // not match.
                                if (text.Contains("already closed"))
                                {
                                    log("Order already closed", nameof(TryCloseOrder));
                                    return true;
                                }
                                if (text.Contains("already locked"))
                                {
                                    log("Order already locked. Wait 10 sec", nameof(TryCloseOrder));
                                    count++;
                                    Thread.Sleep(10000);
                                    continue;
                                }
                            }
                        }
                    }
                    return false;
                }
            } while (count < 5);
            return false;
        }

        /// <summary>
        /// Builds a POST to /orders/{id}/actions/close and writes the amount body to it before
        /// returning, so the caller only has to call GetResponse, which IsOrderClosed does. For sum
        /// 250.5 the body is {"amount":250.5}.
        /// </summary>
        private HttpWebRequest CreateCloseOrderRequest(string id, decimal sum)
        {
            var url = _baseUrl + "/orders/" + id + "/actions/close";
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
            request.Headers.Add("Authorization: Bearer " + auth_token);
            request.Headers.Add("X-Merchant-ID: " + merchant_id);
            request.Headers.Add("X-Store-ID: " + merchant_store);
            request.Headers.Add("X-Cash-ID: " + merchant_cash);
            request.Headers.Add("Api-Version: 2");
            request.ContentType = "application/json";

            var json = JsonConvert.SerializeObject(new { amount = sum }, new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });

            log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, nameof(CreateCloseOrderRequest));

            var bytes = Encoding.UTF8.GetBytes(json); 
            var requestStream = request.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            return request;
        }

        /// <summary>
        /// Both the response and the reader are disposed by using, even when parsing or the status
        /// log throws.
        /// </summary>
        private bool IsOrderClosed(HttpWebRequest request)
        {
            using (var response = request.GetResponse())
            {
                using (var stream = new StreamReader(response.GetResponseStream()))
                {
                    var result = stream.ReadToEnd();
                                log("CloseOrder Response: " + result, nameof(IsOrderClosed));
                                var order = JsonConvert.DeserializeObject<Order>(result);
                                log("Order status: " + order.OrderStatus.ToString(), nameof(IsOrderClosed));
                    // Closed is judged by money, not by OrderStatus, which is only logged. The
                    // result is true only for a positive selnorenDiscount or paid amount, so a
                    // close reply with both at zero reports false. A "null" reply throws at the
                    // status log above, and TryCloseOrder turns that into false.
                    return order.selnorenDiscount > 0 || order.paid > 0;
                }
            }
        }

        /// <summary>
        /// The three-minute value below replaces the 10-second default. Failures throw: a readable
        /// error body becomes the exception message, and any other failure is rethrown unchanged.
        /// </summary>
        public void Update(Order order)
        {
            // order.Id goes into the path without escaping. Unlike CreateOrder, failures get no
            // timeout message and no HandleWebException step, and the stream is opened before the
            // try, so failures on the sending side skip the error log.
            var url = _baseUrl + "/orders/" + order.Id;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "PUT";
            request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
            request.Headers.Add("Authorization: Bearer " + auth_token);
            request.Headers.Add("X-Merchant-ID: " + merchant_id);
            request.Headers.Add("X-Store-ID: " + merchant_store);
            request.Headers.Add("X-Cash-ID: " + merchant_cash);
            request.Headers.Add("Api-Version: 2");
            request.ContentType = "application/json";
            request.Timeout = (int)TimeSpan.FromMinutes(3).TotalMilliseconds;
            var json = JsonConvert.SerializeObject(order, new JsonSerializerSettings
            {

                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
            log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, "Update");
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            var requestStream = request.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            try
            {
                var response = request.GetResponse();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                log("Response: " + result, "Update");
                response.Dispose();
            }
            catch (Exception ex)
            {
                log("Error. " + ex.ToString(), "Update");

                if (ex is WebException web)
                {
                    var responseStream = web.Response?.GetResponseStream();
                    if (responseStream != null)
                    {

                        var result = new StreamReader(responseStream).ReadToEnd();
                        throw new Exception(result);
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Returns null whenever binding fails, with message explaining why. message is the
        /// "description" field of a JSON error body, or the raw body when that field is absent or
        /// the body is not JSON. Any text containing "not found" is replaced by a fixed prompt to
        /// check the number. Other errors, a failure with no response among them, give the full
        /// exception text.
        /// </summary>
        public SetWriteoffResponse BindCustomer(string order_id, string wallet_id, string phone,Guid? parentOrderId, out string message)
        {
            message = null;
            try
            {
                log("OrderId: " + order_id + ". ParentOrderId: " + (parentOrderId==null?"<NULL>":parentOrderId.ToString()), nameof(BindCustomer));
                try
                {
                    var url = _baseUrl + "/pos-orders/" + order_id + "/customer-bindings";
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                    request.Headers.Add("Authorization: Bearer " + auth_token);
                    request.Headers.Add("X-Merchant-ID: " + merchant_id);
                    request.Headers.Add("X-Store-ID: " + merchant_store);
                    request.Headers.Add("X-Cash-ID: " + merchant_cash);
                    request.Headers.Add("Api-Version: 2");
                    request.ContentType = "application/json";

                    var body = new BindRequest();
                    if (!string.IsNullOrEmpty(phone))
                    {
                        // Every '+' in the phone is removed, so "+123" is sent as "123". An empty
                        // or null phone leaves the member unset.
                        body.phone = phone?.Replace("+", "");
                    }

                    if (!string.IsNullOrEmpty(wallet_id))
                    {
                        // long.Parse throws FormatException for a wallet_id that is not numeric
                        // and OverflowException for one beyond the range of long. That exception
                        // is not a WebException, so the inner catch puts its full text in message
                        // and null is returned.
                        body.passId = long.Parse(wallet_id);
                    }

                    // The Guid is written in its default hyphenated form. With
                    // NullValueHandling.Ignore below, members left null, such as an absent phone
                    // or parent reference, are left out of the JSON.
                    body.parentOrderRef = parentOrderId==null? null: parentOrderId.ToString();

                    var json = JsonConvert.SerializeObject(body, new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        NullValueHandling=NullValueHandling.Ignore
                    });

                    log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, nameof(BindCustomer));
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    var requestStream = request.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    var response = request.GetResponse();
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log("Response: " + result, nameof(BindCustomer));
                    var order = JsonConvert.DeserializeObject<SetWriteoffResponse>(result);
                    response.Dispose();
                    return order;
                }
                catch (Exception ex)
                {
                    log("Error. " + ex.ToString(), nameof(BindCustomer));
                    // When a response exists, message becomes its body. If that response has no
                    // stream, message stays null even though the method returns null.
                    if (ex is WebException web && web.Response != null)
                    {
                        var responseStream = web.Response.GetResponseStream();
                        if (responseStream != null)
                        {
                            message = new StreamReader(responseStream).ReadToEnd();
                            try
                            {
                                var o = Newtonsoft.Json.Linq.JObject.Parse(message);
                                // The not-found check runs only after the body has parsed as a
                                // JSON object. A body that is not an object, or a description that
                                // is not a string, throws inside this try, and message keeps the
                                // raw body even if it contains "not found".
                                message = (string)o["description"] ?? message;
                                if (message.Contains("not found"))
                                    message = "Покупатель  еще не зарегистрирован в системе. Проверьте введенный номер";
                            }
                            catch { }
                        }

                    }
                    else
                    {
                        message = ex.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log("Error. " + message, nameof(BindCustomer));
            }
            return null;
        }


        /// <summary>
        /// Matches a reply that carries an orders array. GetCustomerMultiBindings and
        /// LoyaltyMultiCalculations both return it.
        /// </summary>
        public class CustomerBindings
        {
            public List<SetWriteoffResponse> orders { get; set; }
        }

        /// <summary>
        /// Follows the same steps and message rules as BindCustomer, but posts to
        /// /customer-multi-bindings with no order id in the path and returns the orders list as
        /// CustomerBindings. parentOrderId is sent as parentOrderRef when present.
        /// </summary>
        public CustomerBindings GetCustomerMultiBindings(string wallet_id, string phone, Guid? parentOrderId, out string message)
        {
            message = null;
            try
            {
                log("", nameof(GetCustomerMultiBindings));
                try
                {
                    var url = _baseUrl + "/customer-multi-bindings";
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                    request.Headers.Add("Authorization: Bearer " + auth_token);
                    request.Headers.Add("X-Merchant-ID: " + merchant_id);
                    request.Headers.Add("X-Store-ID: " + merchant_store);
                    request.Headers.Add("X-Cash-ID: " + merchant_cash);
                    request.Headers.Add("Api-Version: 2");
                    request.ContentType = "application/json";

                    var body = new BindRequest();
                    if (!string.IsNullOrEmpty(phone))
                    {
                        body.phone = phone?.Replace("+", "");
                    }

                    if (!string.IsNullOrEmpty(wallet_id))
                    {
                        body.passId = long.Parse(wallet_id);
                    }
                    body.parentOrderRef = parentOrderId == null ? null : parentOrderId.ToString();
                    var json = JsonConvert.SerializeObject(body, new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, nameof(GetCustomerMultiBindings));
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    var requestStream = request.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    var response = request.GetResponse();
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log("Response: " + result, nameof(GetCustomerMultiBindings));
                    var order = JsonConvert.DeserializeObject<CustomerBindings>(result);
                    response.Dispose();
                    return order;
                }
                catch (Exception ex)
                {
                    log("Error. " + ex.ToString(), nameof(GetCustomerMultiBindings));
                    if (ex is WebException web && web.Response != null)
                    {
                        var responseStream = web.Response.GetResponseStream();
                        if (responseStream != null)
                        {
                            message = new StreamReader(responseStream).ReadToEnd();
                            try
                            {
                                var o = Newtonsoft.Json.Linq.JObject.Parse(message);
                                message = (string)o["description"] ?? message;
                                if (message.Contains("not found"))
                                    message = "Покупатель еще не зарегистрирован в системе. Проверьте введенный номер телефона.";
                            }
                            catch { }
                        }

                    }
                    else
                    {
                        message = ex.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log("Error. " + message, nameof(GetCustomerMultiBindings));
            }
            return null;
        }

        /// <summary>
        /// Posts the points count to the pos order's points-recalculate action and returns the
        /// parsed SetWriteoffResponse. On failure it returns null, with message set to the raw
        /// error body (not parsed as JSON) or to the full exception text when there is no response.
        /// </summary>
        public SetWriteoffResponse SetWriteOffAmount(string order_id,int write_off_amount, out string message)
                {
            message = null;
            try
            {
                log($"Order: {order_id}. Amount: {write_off_amount}", nameof(SetWriteOffAmount));
                try
                {
                    var url = _baseUrl + "/pos-orders/" + order_id + "/actions/points-recalculate";
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                    request.Headers.Add("Authorization: Bearer " + auth_token);
                    request.Headers.Add("X-Merchant-ID: " + merchant_id);
                    request.Headers.Add("X-Store-ID: " + merchant_store);
                    request.Headers.Add("X-Cash-ID: " + merchant_cash);
                    request.Headers.Add("Api-Version: 2");
                    request.ContentType = "application/json";
                    // points is an int, so it is always sent even when zero: 0 gives {"points":0}.
                    var json = JsonConvert.SerializeObject(new { points = write_off_amount }, new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, nameof(SetWriteOffAmount));
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    var requestStream = request.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    var response = request.GetResponse();
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log("Response: " + result, nameof(SetWriteOffAmount));
                    var order = JsonConvert.DeserializeObject<SetWriteoffResponse>(result);
                    message = null;
                    response.Dispose();
                    return order;
                }
                catch (Exception ex)
                {
                    log("Error: " + ex.ToString(), nameof(SetWriteOffAmount));
                    if (ex is WebException web && web.Response != null)
                    {
                        var responseStream = web.Response.GetResponseStream();
                        if (responseStream != null)
                        {
                            message = new StreamReader(responseStream).ReadToEnd();
                        }
                    }
                    else
                    {
                        message = ex.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log("Error. " + message, nameof(SetWriteOffAmount));
            }
            return null;
        }

  

        /// <summary>
        /// Posts the amount to the pos order's mark-as-closed action and returns nothing, so
        /// message is the caller's only signal. It is null after success and holds the raw error
        /// body or the exception text after most failures.
        /// </summary>
        public void MarkClosed(decimal sum,string order_id, out string message)
        {
            message = null;
            try
            {
                log($"OrderId: {order_id}. Sum: {sum}", nameof(MarkClosed));
                try
                {
                    var url = _baseUrl + "/pos-orders/" + order_id + "/actions/mark-as-closed";
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                    request.Headers.Add("Authorization: Bearer " + auth_token);
                    request.Headers.Add("X-Merchant-ID: " + merchant_id);
                    request.Headers.Add("X-Store-ID: " + merchant_store);
                    request.Headers.Add("X-Cash-ID: " + merchant_cash);
                    request.Headers.Add("Api-Version: 2");
                    request.ContentType = "application/json";
                    var json = JsonConvert.SerializeObject(new { amount = sum }, new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, nameof(MarkClosed));
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    var requestStream = request.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    var response = request.GetResponse();
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log("Response: " + result, nameof(MarkClosed));
                    var order = JsonConvert.DeserializeObject<SetWriteoffResponse>(result);
                    message = null;
                    response.Dispose();
                }
                catch (Exception ex)
                {
                    log("Error: " + ex.ToString(), nameof(MarkClosed));
                    if (ex is WebException web && web.Response != null)
                    {
                        var responseStream = web.Response.GetResponseStream();
                        if (responseStream != null)
                        {
                            message = new StreamReader(responseStream).ReadToEnd();
                        }
                    }
                    else
                    {
                        message = ex.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log("Error. " + message, nameof(MarkClosed));
            }
        }

        /// <summary>
        /// Posts parentOrderRef and points to /loyalty-multi-calculations and returns the orders
        /// list as CustomerBindings. A null parent_order_id is left out of the body because of
        /// NullValueHandling.Ignore. Errors are reported exactly as in SetWriteOffAmount.
        /// </summary>
        public CustomerBindings LoyaltyMultiCalculations(string parent_order_id,int write_off_amount, out string message)
        {
            message = null;
            try
            {
                log($"ParentOrder: {parent_order_id}. Amount: {write_off_amount}", nameof(LoyaltyMultiCalculations));
                try
                {
                    var url = _baseUrl + "/loyalty-multi-calculations";
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                    request.Headers.Add("Authorization: Bearer " + auth_token);
                    request.Headers.Add("X-Merchant-ID: " + merchant_id);
                    request.Headers.Add("X-Store-ID: " + merchant_store);
                    request.Headers.Add("X-Cash-ID: " + merchant_cash);
                    request.Headers.Add("Api-Version: 2");
                    request.ContentType = "application/json";
                    var json = JsonConvert.SerializeObject(
                        new {
                            parentOrderRef = parent_order_id,
                            points = write_off_amount
                        }, 
                        new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    log("Request (" + request.Method + ") to: " + request.RequestUri + "\r\n" + json, nameof(LoyaltyMultiCalculations));
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    var requestStream = request.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    var response = request.GetResponse();
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log("Response: " + result, nameof(LoyaltyMultiCalculations));
                    var order = JsonConvert.DeserializeObject<CustomerBindings>(result);
                    message = null;
                    response.Dispose();
                    return order;
                }
                catch (Exception ex)
                {
                    log("Error: " + ex.ToString(), nameof(LoyaltyMultiCalculations));
                    if (ex is WebException web && web.Response != null)
                    {
                        var responseStream = web.Response.GetResponseStream();
                        if (responseStream != null)
                        {
                            message = new StreamReader(responseStream).ReadToEnd();
                        }
                    }
                    else
                    {
                        message = ex.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log("Error. " + message, nameof(LoyaltyMultiCalculations));
            }
            return null;
        }

        /// <summary>
        /// Looks up a customer profile by pass, phone or both through GET query parameters and
        /// returns the parsed profile. Failures return null, with message set by the same rules as
        /// BindCustomer, including the not-found replacement text.
        /// </summary>
        public GetCustomerInfoResponse GetCustomerInfo(string wallet_id, string phone, out string message)
        {
            message = null;
            try
            {
                try
                {
                    // Only leading '+' characters are trimmed, so "+123" becomes "123".
                    phone = phone?.TrimStart(new char[] {'+'});
                    var query = _baseUrl + "/customer-profile?";
                    if (!string.IsNullOrEmpty(wallet_id))
                    {
                        query = query + "pass=" + wallet_id + "&";
                    }

                    if (!string.IsNullOrEmpty(phone))
                    {
                        query = query + "phone=" + phone;
                    }
                    // Removing the trailing '&' handles the case of a pass without a phone. wallet
                    // "77" with phone "123" gives ?pass=77&phone=123; wallet alone gives ?pass=77;
                    // with neither, the query is /customer-profile? with a bare '?'.
                    query = query.TrimEnd(new char[] {'&'});
                    log(query, nameof(GetCustomerInfo));

                    // The values are joined into the address without URL encoding, so the caller's
                    // strings go into the query exactly as given.
                    var request = (HttpWebRequest)WebRequest.Create(query);
                    request.Method = "GET";
                    request.Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
                    request.Headers.Add("Authorization: Bearer " + auth_token);
                    request.Headers.Add("X-Merchant-ID: " + merchant_id);
                    request.Headers.Add("X-Store-ID: " + merchant_store);
                    request.Headers.Add("X-Cash-ID: " + merchant_cash);
                    request.Headers.Add("Api-Version: 2");
                    request.ContentType = "application/json";

                    var body = new GetCustomerInfoRequest();
                    if (!string.IsNullOrEmpty(phone))
                    {
                        body.phone = phone?.Replace("+", "");
                    }

                    if (!string.IsNullOrEmpty(wallet_id))
                    {
                        // long.Parse here makes a wallet_id that is not numeric fail before any
                        // request is sent. The inner catch then sets message to the exception text
                        // and null is returned.
                        body.pass = long.Parse(wallet_id);
                    }

                    var response = request.GetResponse();
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    log("Response: " + result, nameof(BindCustomer));
                    var getCustomerInfoResponse = JsonConvert.DeserializeObject<GetCustomerInfoResponse>(result);
                    response.Dispose();
                    return getCustomerInfoResponse;
                }
                catch (Exception ex)
                {
                    log("Error. " + ex.ToString(), nameof(BindCustomer));
                    if (ex is WebException web && web.Response != null)
                    {
                        var responseStream = web.Response.GetResponseStream();
                        if (responseStream != null)
                        {
                            message = new StreamReader(responseStream).ReadToEnd();
                            try
                            {
                                var o = Newtonsoft.Json.Linq.JObject.Parse(message);
                                message = (string)o["description"] ?? message;
                                if (message.Contains("not found"))
                                    message = "Покупатель еще не зарегистрирован в системе. Проверьте введенный номер телефона.";
                            }
                            catch { }
                        }

                    }
                    else
                    {
                        message = ex.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                message = exception.ToString();
                log("Error. " + message, nameof(BindCustomer));
            }
            return null;
        }


    }
}
