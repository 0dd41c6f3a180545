/*
 * Rebuilds the SealAndCertDic cache whenever a client connects, then replies Ok; incoming messages
 * are not handled.
 */
using NLog;
using Newtonsoft.Json;
using System.Management;

namespace LocalWebSocketService
{
    class RefreshHandler : WebSocketSharp.Server.WebSocketBehavior
    {
        protected override void OnOpen()
        {
            SealAndCertDic.Update();
            base.OnOpen();
            Send(ErrorCode.Ok.ToString());
        }
    }
}
