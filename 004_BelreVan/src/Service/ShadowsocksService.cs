/*
 * Runs ss-local as a hidden child process for the server held in AppData.ShadowServer.
 * StartShadowsocks rewrites the server, port, password and method in config.json, starts ss-local
 * with that file and adds a route for the server's IP. StopShadowsocks, also used by Dispose, ends
 * the process through ProcessManager and removes the route.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using BelreVan.Util;

namespace BelreVan.Service
{
    public class ShadowsocksService : IDisposable
    {
        public static ShadowsocksService Instance { get; }

        static ShadowsocksService()
        {
            Instance = new ShadowsocksService();
        }

        private readonly string _shadowsocksExePath = "shadowsocks\\ss-local.exe";
        private readonly string _shadowsocksConfigPath = "shadowsocks\\config.json";
        Process process = new Process();

        private ShadowsocksService()
        {
        }

        public void Initialize()
        {
            ProcessManager.KillShadowsocksProcess();
        }

        public void StartShadowsocks()
        {
            // load the json file into a JObject
            dynamic jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(_shadowsocksConfigPath));
            // Only these four keys are replaced, and other settings keep their values when the
            // file is written back. AppData.ShadowServer must be set here, while StopShadowsocks
            // tolerates it being null.
            jsonObj["server"] = AppData.ShadowServer.ip;
            jsonObj["server_port"] = AppData.ShadowServer.port;
            jsonObj["password"] = AppData.ShadowServer.password;
            jsonObj["method"] = AppData.ShadowServer.encryption;
            string output = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);

            // write it to configuration file
            File.WriteAllText(_shadowsocksConfigPath, output);

            process.StartInfo.FileName = _shadowsocksExePath;
            // -c names the config file and -u enables ss-local's UDP relay.
            process.StartInfo.Arguments = string.Format("-c {0} -u", _shadowsocksConfigPath);
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();

            NetworkManager.AddShadowsocksRoute(AppData.ShadowServer.ip);
        }

        public void StopShadowsocks()
        {
            // Stops through ProcessManager rather than the Process field used to start it.
            ProcessManager.KillShadowsocksProcess();
            NetworkManager.DeleteShadowsocksRoute(AppData.ShadowServer?.ip);
        }

        public void Dispose()
        {
            StopShadowsocks();
        }
    }
}
