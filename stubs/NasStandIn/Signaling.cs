// Part of the NAS stand-in (see Program.cs): the signaling server IxleTec's Program talks to, on
// ws://127.0.0.1:<signaling_port>/signaling (websocket-sharp's own server; it routes by the path alone, so
// IxleTec's random id goes in the query: ws://127.0.0.1:<signaling_port>/signaling?id={0}). An offer is
// answered with an answer and a candidate that name the tunnel peer (TunnelPeer.cs) as the link's other end.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace NasStandIn
{
    public partial class StandIn
    {
        private WebSocketServer _signaling;

        private void StartSignaling()
        {
            StartTunnelPeer();
            _signaling = new WebSocketServer(IPAddress.Loopback, Config.signaling_port, false);
            _signaling.AddWebSocketService<Signaling>("/signaling", s => s.Nas = this);
            _signaling.Start();
        }

        private void StopSignaling()
        {
            if (_signaling != null && _signaling.IsListening)
                _signaling.Stop();
            StopTunnelPeer();
        }

        private class Signaling : WebSocketBehavior
        {
            public StandIn Nas;

            protected override void OnMessage(MessageEventArgs e)
            {
                // The client's own candidates need no answer: the link is made from its end.
                if ((string)JObject.Parse(e.Data)["type"] != "offer")
                    return;
                string candidate = "candidate:1 1 tcp 2122260223 127.0.0.1 " + Nas.TunnelPort + " typ host tcptype passive";
                string sdp = string.Join("\r\n", "v=0", "o=- 1 2 IN IP4 127.0.0.1", "s=-", "t=0 0",
                    "m=application " + Nas.TunnelPort + " TCP/DTLS/SCTP webrtc-datachannel", "c=IN IP4 127.0.0.1",
                    "a=" + candidate, "a=mid:data", "a=sctp-port:5000", "");
                Send(JsonConvert.SerializeObject(new { type = "answer", description = sdp }));
                Send(JsonConvert.SerializeObject(new { type = "candidate", mid = "data", candidate }));
            }
        }
    }
}
