/*
 * Posts URL-encoded forms synchronously through one shared HttpClient and reports success as a
 * bool.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Utils
{
    public static class Http
    {
        private static HttpClient client_ = new HttpClient();

        public static bool postForm(String url, ref String answer, params String[] namesAndValues)
        {
            List<KeyValuePair<String, String>> form = new List<KeyValuePair<String, String>>();

            // Arguments pair up as name, value; a trailing name without a value is dropped.
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
                form.Add(new KeyValuePair<String, String>(namesAndValues[i], namesAndValues[i + 1]));

            try
            {
                HttpResponseMessage response = client_.PostAsync(url, new FormUrlEncodedContent(form)).Result;
                answer = response.Content.ReadAsStringAsync().Result;

                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                // Failures to send or read land here and leave answer unchanged, whereas an error
                // status still sets answer to the response body.
                return false;
            }
        }
    }
}
