// Stand-ins for the network TV tuner (a device) and the check-in and upload server (a server that
// commands this PC), which cannot be had here: plain answers to what EACapture asks of them, on
// 127.0.0.1 only. Flags for the error paths: --old-firmware, --no-auth, --no-signal (tuner) and
// --fail-uploads (server).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SiliconDust.HDHomeRun.Discover;

namespace StandIns
{
    static class Program
    {
        static void Main(string[] args)
        {
            new Hosts(args);
            Console.WriteLine("Tuner on 127.0.0.1 UDP 65001 and "+Hosts.TunerUrl+", server on "+Hosts.ServerUrl+"; uploads go to "+Hosts.UploadFolder);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class Hosts : IDisposable
    {
        public const string TunerUrl="http://127.0.0.1:5004/";
        public const string ServerUrl="http://127.0.0.1:8080/";
        public const string DeviceID="1040ABCD";
        public static readonly string UploadFolder=Path.Combine(Path.GetTempPath(),"EACaptureStandInUploads");

        static readonly string[][] Channels=
        {
            new[]{"2.1","WAAA","8vsb"},
            new[]{"5.1","KBBB","atsc3"},
            new[]{"7.1","KCCC","atsc3"}
        };

        readonly UdpClient discovery=new UdpClient(new IPEndPoint(IPAddress.Loopback,HDHomeRunDiscover.DiscoverPort));
        readonly HttpListener tuner=new HttpListener();
        readonly HttpListener server=new HttpListener();
        readonly JavaScriptSerializer serializer=new JavaScriptSerializer();
        readonly bool oldFirmware,noAuth,noSignal,failUploads;

        public Hosts(params string[] flags)
        {
            oldFirmware=flags.Contains("--old-firmware");
            noAuth=flags.Contains("--no-auth");
            noSignal=flags.Contains("--no-signal");
            failUploads=flags.Contains("--fail-uploads");
            Directory.CreateDirectory(UploadFolder);
            tuner.Prefixes.Add(TunerUrl);
            server.Prefixes.Add(ServerUrl);
            tuner.Start();
            server.Start();
            AnswerDiscovery();
            Serve(tuner,AnswerTuner);
            Serve(server,AnswerServer);
        }

        async void AnswerDiscovery()
        {
            byte[] id={0x10,0x40,0xAB,0xCD};
            Dictionary<byte,byte[]> tags=new Dictionary<byte,byte[]>
            {
                {HDHomeRunDiscover.TagDeviceId,id},
                {HDHomeRunDiscover.TagBaseUrl,Encoding.UTF8.GetBytes(TunerUrl.TrimEnd('/'))}
            };
            if(!noAuth)
            {
                tags[HDHomeRunDiscover.TagDeviceAuth]=Encoding.UTF8.GetBytes("standin-device-auth");
            }
            byte[] reply=Packet.Build(HDHomeRunDiscover.ReplyType,tags);
            while(true)
            {
                UdpReceiveResult request;
                try
                {
                    request=await discovery.ReceiveAsync();
                }
                catch(Exception ex) when(ex is ObjectDisposedException||ex is SocketException)
                {
                    return;
                }
                if(Packet.Parse(request.Buffer,HDHomeRunDiscover.RequestType)!=null)
                {
                    await discovery.SendAsync(reply,reply.Length,request.RemoteEndPoint);
                }
            }
        }

        static async void Serve(HttpListener listener,Func<HttpListenerContext,Task> answer)
        {
            while(true)
            {
                HttpListenerContext context;
                try
                {
                    context=await listener.GetContextAsync();
                }
                catch(Exception ex) when(ex is ObjectDisposedException||ex is HttpListenerException)
                {
                    return;
                }
                // Each request runs on its own, so a stream being sent holds up nothing else.
                _=Task.Run(async ()=>
                {
                    try
                    {
                        await answer(context);
                    }
                    catch(Exception ex) when(ex is IOException||ex is HttpListenerException||ex is ObjectDisposedException)
                    {
                    }
                    finally
                    {
                        context.Response.Close();
                    }
                });
            }
        }

        async Task AnswerTuner(HttpListenerContext context)
        {
            string path=context.Request.Url.AbsolutePath;
            if(path=="/discover.json")
            {
                Send(context,new Dictionary<string,object>
                {
                    {"FriendlyName","HDHomeRun stand-in"},
                    {"FirmwareName","hdhomerun_atsc3"},
                    {"FirmwareVersion",oldFirmware?"20250101":"20261107"},
                    {"DeviceID",DeviceID},
                    {"LineupURL",TunerUrl+"lineup.json"}
                });
                return;
            }
            if(path=="/lineup.json")
            {
                Send(context,Channels.Select(c=>Channel(c[0],c[1],c[2])).ToList());
                return;
            }
            string[] channel=Channels.FirstOrDefault(c=>path=="/auto/v"+c[0]);
            int duration;
            // A channel URL without a numeric duration gets 404 here, whereas a real tuner streams
            // until the client disconnects.
            if(channel==null||!int.TryParse(context.Request.QueryString["duration"],out duration))
            {
                context.Response.StatusCode=404;
                return;
            }
            // About 130 KB of transport-stream-sized packets a second, then the end of the stream.
            context.Response.ContentType="video/mp2t";
            context.Response.SendChunked=true;
            byte[] packets=new byte[188*70];
            for(int i=0;i<packets.Length;i++)
            {
                // Each 188-byte packet is only a 0x47 sync byte and 0xFF filler, with none of the
                // programme data a real tuner sends.
                packets[i]=i%188==0?(byte)0x47:(byte)0xFF;
            }
            for(DateTime end=DateTime.UtcNow.AddSeconds(duration);DateTime.UtcNow<end;)
            {
                await context.Response.OutputStream.WriteAsync(packets,0,packets.Length);
                await Task.Delay(100);
            }
        }

        Dictionary<string,object> Channel(string number,string name,string modulation)
        {
            Dictionary<string,object> channel=new Dictionary<string,object>
            {
                {"GuideNumber",number},
                {"GuideName",name},
                {"Modulation",modulation},
                {"URL",TunerUrl+"auto/v"+number}
            };
            if(!noSignal)
            {
                channel["SignalStrength"]=80;
            }
            return channel;
        }

        async Task AnswerServer(HttpListenerContext context)
        {
            HttpListenerRequest request=context.Request;
            string path=request.Url.AbsolutePath;
            if(request.HttpMethod=="POST"&&path=="/checkin")
            {
                if(string.IsNullOrEmpty(request.QueryString["DeviceAuth"]))
                {
                    context.Response.StatusCode=403;
                    return;
                }
                string body;
                using(StreamReader reader=new StreamReader(request.InputStream,Encoding.UTF8))
                {
                    body=await reader.ReadToEndAsync();
                }
                Send(context,CheckIn(serializer.Deserialize<Dictionary<string,object>>(body)));
                return;
            }
            if(request.HttpMethod=="PUT"&&path.StartsWith("/upload/"))
            {
                if(failUploads)
                {
                    context.Response.StatusCode=500;
                    return;
                }
                string name=Path.GetFileName(path);
                using(FileStream file=File.Create(Path.Combine(UploadFolder,name)))
                {
                    await request.InputStream.CopyToAsync(file);
                    Console.WriteLine("Received upload "+name+": "+file.Length+" bytes");
                }
                return;
            }
            context.Response.StatusCode=404;
        }

        /// <summary>
        /// One job per atsc3 channel of the posted lineup, 20 seconds apart from 20 seconds on.
        /// </summary>
        Dictionary<string,object> CheckIn(Dictionary<string,object> payload)
        {
            long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            List<Dictionary<string,object>> operations=new List<Dictionary<string,object>>();
            IEnumerable lineup=payload["Lineup"] as ArrayList??new ArrayList();
            foreach(Dictionary<string,object> channel in lineup)
            {
                if(!"atsc3".Equals(channel["Modulation"]))
                {
                    continue;
                }
                long captureTime=now+20*(operations.Count+1);
                operations.Add(new Dictionary<string,object>
                {
                    {"CaptureTune",channel["URL"]+"?duration=5"},
                    {"CaptureTime",captureTime},
                    {"UploadPut",ServerUrl+"upload/"+channel["GuideNumber"]+"-"+captureTime+".ts"},
                    {"UploadDelay",10}
                });
            }
            Console.WriteLine("Check-in from "+payload["MachineName"]+": "+operations.Count+" job(s)");
            return new Dictionary<string,object>
            {
                {"CurrentTime",now},
                {"HostID","standin-host"},
                {"UserMessage","Stand-in server: "+operations.Count+" job(s) from the posted lineup"},
                {"Operations",operations}
            };
        }

        void Send(HttpListenerContext context,object value)
        {
            byte[] json=Encoding.UTF8.GetBytes(serializer.Serialize(value));
            context.Response.ContentType="application/json";
            context.Response.ContentLength64=json.Length;
            context.Response.OutputStream.Write(json,0,json.Length);
        }

        public void Dispose()
        {
            discovery.Close();
            tuner.Close();
            server.Close();
        }
    }
}
