/*
 * Wraps Microsoft Graph calls that read, lock and notify Intune managed devices and look up
 * directory devices by display name, using one app registration's tenant, client id and secret for
 * every call. Some methods go through the Graph SDK client built by GetGraphClient, and the others
 * get a token with MSAL and call the REST endpoints themselves through HttpClient. No state is
 * kept between calls beyond the constants, so the methods can be called in any order. Results are
 * written to the console and returned as text.
 */
using System;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Identity.Client; 
using Newtonsoft.Json;
using Microsoft.Graph.DeviceManagement.ManagedDevices.Item;

namespace PririVik
{
    internal class GraphClient
    {
        /// <summary>
        /// The .default scope asks for whatever application permissions the app registration was
        /// granted, as the client-credentials flow needs.
        /// </summary>
        private string[] scopes = new[] { "https://graph.microsoft.com/.default" };
        private const string tenantId = "<tenant-id>";
        private const string clientId = "<client-id>";
        private const string clientSecret = "<client-secret>";

        /// <summary>
        /// Builds a new credential and Graph client on every call, so the SDK methods share no
        /// client instance.
        /// </summary>
        private GraphServiceClient GetGraphClient()
        {
            var clientSecretCredential = new ClientSecretCredential(tenantId, clientId, clientSecret);
            return new GraphServiceClient(clientSecretCredential, scopes);
        }

        public async Task<ManagedDevice> QueryDevice(string deviceId, string[] properties)
        {
            // A null id is turned into an empty string so the indexer always gets a non-null key.
            return await GetGraphClient().DeviceManagement.ManagedDevices[deviceId ?? ""].GetAsync((requestConfiguration) =>
            {
                // Select limits the returned fields to the given names, and properties not
                // selected come back null on the ManagedDevice.
                requestConfiguration.QueryParameters.Select = properties;
            });
        }

        public async Task<string> QueryDevice(string serialNumber)
        {
            var resultAllManagedDevices = await GetGraphClient().DeviceManagement.ManagedDevices.GetAsync((requestConfiguration) =>
            {
                // Single quotes are doubled to escape the OData string literal, so ab'c becomes
                // 'ab''c'. The value is matched against udid.
                requestConfiguration.QueryParameters.Filter = $"udid eq '{serialNumber?.Replace("'", "''")}'";
            });

            // Only the first match is used, and no match returns an empty string.
            var device = resultAllManagedDevices.Value.FirstOrDefault();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (device != null)
            {
                var properties = device.GetType().GetProperties();
                // Reflects over every public property, using each value's ToString text. Because
                // each entry ends in \r\n and entries are joined with ", ", lines after the first
                // begin with ", ", as in "Id: 1\r\n, DeviceName: x\r\n".
                string output = string.Join(", ", properties.Select(prop => $"{prop.Name}: {prop.GetValue(device, null)}\r\n"));
                Console.WriteLine(output);
                sb.Append(output);
            }
            return sb.ToString();
        }

        public async Task LockDevice(string deviceId)
        {
            await GetGraphClient().DeviceManagement.ManagedDevices[deviceId ?? ""].RemoteLock.PostAsync();
        }

        public async Task SendPush(string managedDeviceId)
        {
            // Gets a token directly from MSAL because this call uses a raw HTTP request instead of
            // the SDK. A new application is built on each call.
            AuthenticationResult authResult = await ConfidentialClientApplicationBuilder.Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(new Uri("https://login.microsoftonline.com/" + tenantId))
                .Build()
                .AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" })
                .ExecuteAsync();

            // Uses the beta endpoint and puts the id into the path as given.
            var url = $"https://graph.microsoft.com/beta/deviceManagement/managedDevices/{managedDeviceId}/sendCustomNotificationToCompanyPortal";
            
            var payload = new { notificationTitle = "DAM FENROTOR", notificationBody = "Testing intune push by graph api" };

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authResult.AccessToken);

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(url, content);
                // A failure is only written to the console, so the task still completes normally
                // and the caller can't tell it failed.
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine("Notification sent successfully.");
                }
                else
                {
                    Console.WriteLine($"Error sending notification: {response.ReasonPhrase}");
                }
            }
        }

        public async Task<string> GetDeviceByName(string deviceName)
        {
            var resultString = new StringBuilder();

            AuthenticationResult authResult = await ConfidentialClientApplicationBuilder.Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(new Uri("https://login.microsoftonline.com/" + tenantId))
                .Build()
                .AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" })
                .ExecuteAsync();
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authResult.AccessToken);

                // Queries directory devices, not Intune managed devices, with the same quote
                // escaping as the udid filter.
                var url = $"https://graph.microsoft.com/v1.0/devices?$filter=displayName eq '{deviceName?.Replace("'", "''")}'";
                var response = await httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    dynamic result = JsonConvert.DeserializeObject(content);
                    foreach (var device in result.value)
                    {
                        Console.WriteLine($"Device Name: {device.displayName}");
                        resultString.Append($"Device Name: {device.displayName}\r\n");

                        Console.WriteLine($"Object ID: {device.id}");
                        resultString.Append($"ID: {device.id}\r\n");

                        Console.WriteLine($"AAD ID: {device.deviceId}");
                        // AppendLine plus the explicit \r\n leaves a blank line after each device.
                        resultString.AppendLine($"Device ID (AAD): {device.deviceId}\r\n");                        
                    }
                }
                else
                {
                    Console.WriteLine($"Error: {response.ReasonPhrase}");
                }
            }
            // Returns an empty string when the request fails or nothing matches.
            return resultString.ToString();
        }

    }
}
