// Replacement for the tuner maker's discovery library, which no package registry serves: the
// members EACapture calls, sending the discovery request over UDP and reading the replies.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SiliconDust.HDHomeRun.Discover
{
    public class HDHomeRunDiscover
    {
        internal const int DiscoverPort=65001;
        internal const ushort RequestType=0x0002;
        internal const ushort ReplyType=0x0003;
        internal const byte TagDeviceType=0x01;
        internal const byte TagDeviceId=0x02;
        internal const byte TagBaseUrl=0x2A;
        internal const byte TagDeviceAuth=0x2B;

        public class DeviceInfo
        {
            public string DeviceID {get;set;}
            public string DeviceAuth {get;set;}
            public string BaseURL {get;set;}
            public List<JsonObject> Lineup {get;set;}
        }

        public class DiscoverResult
        {
            public List<DeviceInfo> DiscoverData {get;set;}=new List<DeviceInfo>();
        }

        /// <summary>
        /// Sends one request for any device type and id, and collects the replies for a second.
        /// </summary>
        public async Task<DiscoverResult> DiscoverAsync()
        {
            // Tuners are found by broadcast; the variable sends the request to one address instead.
            string address=Environment.GetEnvironmentVariable("HDHOMERUN_DISCOVER_ADDRESS");
            IPAddress target=string.IsNullOrEmpty(address)?IPAddress.Broadcast:IPAddress.Parse(address);
            byte[] any={0xFF,0xFF,0xFF,0xFF};
            byte[] request=Packet.Build(RequestType,new Dictionary<byte,byte[]>{{TagDeviceType,any},{TagDeviceId,any}});

            DiscoverResult result=new DiscoverResult();
            using(UdpClient udp=new UdpClient(new IPEndPoint(IPAddress.Any,0)))
            {
                udp.EnableBroadcast=true;
                await udp.SendAsync(request,request.Length,new IPEndPoint(target,DiscoverPort));
                DateTime until=DateTime.UtcNow.AddSeconds(1);
                while(DateTime.UtcNow<until)
                {
                    Task<UdpReceiveResult> receive=udp.ReceiveAsync();
                    if(await Task.WhenAny(receive,Task.Delay(until-DateTime.UtcNow))!=receive)
                    {
                        break;
                    }
                    Dictionary<byte,byte[]> tags=Packet.Parse(receive.Result.Buffer,ReplyType);
                    byte[] id;
                    // Replies that are malformed or carry no device id are not devices.
                    if(tags==null||!tags.TryGetValue(TagDeviceId,out id)||id.Length!=4)
                    {
                        continue;
                    }
                    result.DiscoverData.Add(new DeviceInfo
                    {
                        DeviceID=((uint)(id[0]<<24|id[1]<<16|id[2]<<8|id[3])).ToString("X8"),
                        BaseURL=Text(tags,TagBaseUrl),
                        DeviceAuth=Text(tags,TagDeviceAuth)
                    });
                }
            }
            return result;
        }

        static string Text(Dictionary<byte,byte[]> tags,byte tag)
        {
            byte[] value;
            return tags.TryGetValue(tag,out value)?Encoding.UTF8.GetString(value):null;
        }
    }

    /// <summary>
    /// Discovery packets: type and payload length (big-endian), the payload of tag, length and
    /// value, then the CRC-32 of all before it (little-endian).
    /// </summary>
    static class Packet
    {
        public static byte[] Build(ushort type,Dictionary<byte,byte[]> tags)
        {
            MemoryStream stream=new MemoryStream();
            stream.Write(new byte[4],0,4);
            foreach(KeyValuePair<byte,byte[]> tag in tags)
            {
                int length=tag.Value.Length;
                stream.WriteByte(tag.Key);
                // Lengths of 128 and more take two bytes, the low 7 bits first.
                if(length<128)
                {
                    stream.WriteByte((byte)length);
                }
                else
                {
                    stream.WriteByte((byte)(length&0x7F|0x80));
                    stream.WriteByte((byte)(length>>7));
                }
                stream.Write(tag.Value,0,length);
            }
            stream.Write(new byte[4],0,4);
            byte[] packet=stream.ToArray();
            int payloadLength=packet.Length-8;
            packet[0]=(byte)(type>>8);
            packet[1]=(byte)type;
            packet[2]=(byte)(payloadLength>>8);
            packet[3]=(byte)payloadLength;
            Crc32.Hash(new ReadOnlySpan<byte>(packet,0,packet.Length-4),new Span<byte>(packet,packet.Length-4,4));
            return packet;
        }

        /// <summary>
        /// Returns the tags of a packet of the given type, or null for any other packet.
        /// </summary>
        public static Dictionary<byte,byte[]> Parse(byte[] packet,ushort type)
        {
            if(packet.Length<8||(packet[0]<<8|packet[1])!=type||(packet[2]<<8|packet[3])!=packet.Length-8)
            {
                return null;
            }
            byte[] crc=Crc32.Hash(new ReadOnlySpan<byte>(packet,0,packet.Length-4));
            for(int i=0;i<4;i++)
            {
                if(crc[i]!=packet[packet.Length-4+i])
                {
                    return null;
                }
            }

            Dictionary<byte,byte[]> tags=new Dictionary<byte,byte[]>();
            int position=4;
            int end=packet.Length-4;
            while(position+2<=end)
            {
                byte tag=packet[position++];
                int length=packet[position++];
                if((length&0x80)!=0)
                {
                    if(position>=end)
                    {
                        return null;
                    }
                    length=length&0x7F|packet[position++]<<7;
                }
                if(position+length>end)
                {
                    return null;
                }
                byte[] value=new byte[length];
                Buffer.BlockCopy(packet,position,value,0,length);
                tags[tag]=value;
                position+=length;
            }
            return tags;
        }
    }
}
