/*
 * Wraps one HttpClient for calls to a JSON backend. The base URL is fixed at construction, and a
 * bearer token set later is kept so that every rebuilt client carries it again. GetAsync and
 * PostAsync send a request and pass any non-success status to HandleErrorResponse, which always
 * throws. Otherwise they deserialize the body into the caller's type with Newtonsoft.Json. If the
 * first attempt fails with HttpRequestException, the client is rebuilt and the request is tried
 * once more. Profile picture upload and crash reporting use the same client, and the crash report
 * turns every failure into false.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace desktop.Services;

public class ApiClient
{
    private HttpClient _client;
    /// <summary>
    /// Kept apart from the client's headers so RecreateClient can apply it again to each new
    /// instance.
    /// </summary>
    private string _token;
    private readonly string _baseUrl;

    /// <summary>
    /// The trailing slash matters for relative paths: with a base ending in /api/, the path
    /// desktop/crash-report resolves under /api/, but without the slash the api segment would be
    /// replaced. The client is built here so the other methods can use _client at once.
    /// </summary>
    public ApiClient(string baseUrl)
    {
        // Asegurar que baseUrl termina con "/"
        _baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        RecreateClient();
    }

    /// <summary>
    /// Disposes the current client, ignoring any error from that, and builds a new one with its own
    /// handler, so later requests open fresh connections and resolve the host again.
    /// </summary>
    public void RecreateClient()
    {
        try { _client?.Dispose(); } catch { }

        // A pooled connection is dropped after two minutes of life or one minute idle, which
        // limits how long a stale connection is reused.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
            EnableMultipleHttp2Connections = true
        };

        // A request taking over 15 seconds fails with TaskCanceledException, which the retry loops
        // do not catch.
        _client = new HttpClient(handler)
        {
            BaseAddress = new Uri(_baseUrl),
            Timeout = TimeSpan.FromSeconds(15)
        };

        _client.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        // Skipped while no token has been set, as on the first call from the constructor.
        if (!string.IsNullOrEmpty(_token))
        {
            _client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
        }
    }

    /// <summary>Recrea el HttpClient para limpiar caché DNS/TCP.</summary>
    public void ResetHttpClient()
    {
        RecreateClient();
    }

    public void SetToken(string token)
    {
        // Stored so that a later rebuild keeps sending it, and also set on the live client so the
        // very next request is authenticated.
        _token = token;
        // Setear token en el cliente actual Y en el próximo RecreateClient
        _client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Serialized once so that both attempts send the same body.
    /// </summary>
    public async Task<T> PostAsync<T>(string url, object data)
    {
        var json = JsonConvert.SerializeObject(data);

        // Hasta 2 intentos, recreando el cliente tras un error de red (limpia caché DNS/TCP stale)
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                // A new content object is made for each attempt because the using block disposes
                // it after the send.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _client.PostAsync(url, content);

                // HandleErrorResponse throws a plain Exception, not HttpRequestException, so error
                // status codes leave the method without a retry.
                if (!response.IsSuccessStatusCode)
                    await HandleErrorResponse(response);

                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
            catch (HttpRequestException) when (attempt == 1)
            {
                // Error de red (DNS stale después de resume) — recrear y reintentar
                RecreateClient();
                await Task.Delay(500);
            }
        }

        // Último intento sin catch — si falla, la excepción sube al caller
        using var finalContent = new StringContent(json, Encoding.UTF8, "application/json");
        var finalResponse = await _client.PostAsync(url, finalContent);

        if (!finalResponse.IsSuccessStatusCode)
            await HandleErrorResponse(finalResponse);

        return JsonConvert.DeserializeObject<T>(await finalResponse.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// For example, url items?page=2 with email a@b becomes items?page=2&amp;email=a%40b, and items
    /// becomes items?email=a%40b.
    /// </summary>
    public async Task<T> GetAsync<T>(string url, string userEmail = null)
    {
        // The signed-in user's email, when given, goes along as a query parameter.
        if (!string.IsNullOrEmpty(userEmail))
            url += (url.Contains('?') ? "&" : "?") + "email=" + Uri.EscapeDataString(userEmail);

        // Hasta 2 intentos, recreando el cliente tras un error de red (limpia caché DNS/TCP stale)
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                // Only an HttpRequestException on the first attempt is caught. On the second
                // attempt the filter is false, so that exception reaches the caller.
                var response = await _client.GetAsync(url);

                if (!response.IsSuccessStatusCode)
                    await HandleErrorResponse(response);

                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
            catch (HttpRequestException) when (attempt == 1)
            {
                // Error de red (DNS stale después de resume) — recrear y reintentar
                RecreateClient();
                await Task.Delay(500);
            }
        }

        // Último intento sin catch — si falla, la excepción sube al caller
        var finalResponse = await _client.GetAsync(url);

        if (!finalResponse.IsSuccessStatusCode)
            await HandleErrorResponse(finalResponse);

        return JsonConvert.DeserializeObject<T>(await finalResponse.Content.ReadAsStringAsync());
    }

    /// <summary>Sube foto de perfil y retorna la URL pública.</summary>
    public async Task<string> UploadProfilePictureAsync(string localPath)
    {
        // Unlike GetAsync and PostAsync there is no retry here, and the whole file is read into
        // memory.
        using var content = new MultipartFormDataContent();
        var fileBytes = System.IO.File.ReadAllBytes(localPath);
        var fileContent = new ByteArrayContent(fileBytes);
        var ext = System.IO.Path.GetExtension(localPath).ToLower();
        // Lowercasing makes .PNG map to image/png. Every other extension, including none, is sent
        // as image/jpeg.
        var mimeType = ext switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
        fileContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(mimeType);
        content.Add(fileContent, "profile_picture", System.IO.Path.GetFileName(localPath));

        var response = await _client.PostAsync("desktop/profile/picture", content);
        if (!response.IsSuccessStatusCode)
            await HandleErrorResponse(response);

        var json = await response.Content.ReadAsStringAsync();
        // Expects a JSON object with a profile_picture_url field, and the cast yields its string
        // value.
        var result = JsonConvert.DeserializeObject<dynamic>(json);
        return (string)result.profile_picture_url;
    }

    /// <summary>Handle HTTP error responses</summary>
    private async Task HandleErrorResponse(HttpResponseMessage response)
    {
        var content = await response.Content.ReadAsStringAsync();
        // Fallback message holding only the status code, such as API Error: 500.
        var errorMsg = $"API Error: {(int)response.StatusCode}";

        try
        {
            var error = JsonConvert.DeserializeObject<dynamic>(content);
            if (error != null && error.errors != null)
            {
                var allErrors = new System.Collections.Generic.List<string>();
                // Each entry of errors is a property. An array value adds each of its items and
                // any other value adds itself, so
                // {"errors":{"email":["taken","invalid"],"name":"required"}} gives "taken invalid
                // required".
                foreach (var err in error.errors)
                {
                    if (err.Value is Newtonsoft.Json.Linq.JArray arr)
                    {
                        foreach (var item in arr)
                            allErrors.Add(item.ToString());
                    }
                    else
                    {
                        allErrors.Add(err.Value.ToString());
                    }
                }
                // An empty errors object falls back to the top-level message field when that field
                // is present.
                if (allErrors.Count > 0)
                    errorMsg = string.Join(" ", allErrors);
                else if (error.message != null)
                    errorMsg = error.message;
            }
            else if (error != null && error.message != null)
            {
                errorMsg = error.message;
            }
        }
        catch
        {
            // Reached when the body cannot be parsed, such as a non-JSON body. The raw text is
            // then appended, giving for example API Error: 502 - Bad Gateway.
            if (!string.IsNullOrEmpty(content))
                errorMsg += $" - {content}";
        }

        // Sits outside the try, so the catch above never swallows it, and every call ends here.
        throw new Exception(errorMsg);
    }

    /// <summary>Reportar crash de la aplicación al backend</summary>
    public async Task<bool> ReportCrashAsync(string errorMessage, string stackTrace, string exceptionType, string appVersion, string osVersion, string machineName, DateTime? crashedAt)
    {
        try
        {
            // crashed_at is formatted without any time-zone conversion, or sent as null when
            // crashedAt has no value.
            var data = new
            {
                error_message = errorMessage,
                stack_trace = stackTrace,
                exception_type = exceptionType,
                app_version = appVersion,
                os_version = osVersion,
                machine_name = machineName,
                crashed_at = crashedAt?.ToString("yyyy-MM-dd HH:mm:ss")
            };

            // The response body is ignored. Any failure, including an error status, is caught
            // below and returned as false.
            await PostAsync<object>("desktop/crash-report", data);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
