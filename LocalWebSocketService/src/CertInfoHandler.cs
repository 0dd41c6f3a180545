/*
 * Pushes the list of signing certificates to a WebSocket client as JSON. It does so when the
 * client sends any message, whose content is ignored, and whenever SealAndCertDic raises
 * OnSignDeviceChange. Each session subscribes to that static event when it is constructed and
 * unsubscribes on close or error, so change notifications stop reaching sessions that have ended.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Newtonsoft.Json;
using NLog;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class CertInfoHandler : WebSocketBehavior
    {
        public CertInfoHandler()
        {
            SealAndCertDic.OnSignDeviceChange += OnSignDeviceChange;
        }
        protected override void OnMessage(MessageEventArgs e)
        {
            OnSignDeviceChange(null, null);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            SealAndCertDic.OnSignDeviceChange -= OnSignDeviceChange;
        }

        protected override void OnError(ErrorEventArgs e)
        {
            SealAndCertDic.OnSignDeviceChange -= OnSignDeviceChange;
        }

        private void OnSignDeviceChange(object sender, EventArgs eventArgs)
        {
            // Fetched outside the try, so only failures while building, serializing or sending the
            // list reach the catch. The catch replies with int.MinValue as plain text,
            // "-2147483648", not JSON.
            var signCerts = SealAndCertDic.GetSignCertList();
            try
            {
                var cil = new List<CertItem>();
                foreach (var cert in signCerts)
                {
                    cil.Add(new CertItem
                    {
                        CertCN = cert.Subject,
                        CertID = cert.SerialNumber,
                        CertTypeid = "4"
                    });
                }
                var cl = new CertInfoList
                {
                    CertInfolist = cil
                };
                Send(JsonConvert.SerializeObject(cl));
            }
            catch (Exception ex)
            {
                Send(int.MinValue.ToString());
            }
        }

    }
}
