/*
 * Runs a fixed set of console checks on HashEngine, FrameCodec and IdCounter against hard-coded
 * expected values, printing one line per check and a final count. Results accumulate in two static
 * counters that are never reset. Run returns 1 if any check failed, else 0. Most sections build a
 * frame and then verify, parse or alter that same frame, so one early failure can cause several
 * later ones.
 */
using System;

internal static class SelfTest
{
    private static int passed;
    private static int failed;
    /// <summary>
    /// Prints the name on success, and the name with the detail on failure; the detail appears only
    /// for failures.
    /// </summary>
    private static void Check(string name,bool ok,string detail)
    {
        if(ok)
        {
            passed++;
            Console.WriteLine(StringDecoder2.ResolveString(1902082322)+name);
        }
        else
        {
            failed++;
            Console.WriteLine(StringDecoder2.ResolveString(1902082338)+name+StringDecoder2.ResolveString(1902082354)+detail);
        }
    }
    /// <summary>
    /// Uses ordinal, case-sensitive string equality, and puts both values into the failure detail.
    /// </summary>
    private static void CheckEqual(string name,string actual,string expected)
    {
        Check(name,actual==expected,StringDecoder2.ResolveString(1902082382)+actual+StringDecoder2.ResolveString(1902082395)+expected);
    }
    /// <summary>
    /// Turns each pair of hex digits into one byte. An odd trailing digit is dropped because the
    /// length is halved by integer division, and a non-hex pair throws FormatException.
    /// </summary>
    private static byte[] FromHex(string hex)
    {
        var b=new byte[hex.Length/2];
        for(int i=0;i<b.Length;i++)
        {
            b[i]=Convert.ToByte(hex.Substring(i*2,2),16);
        }
        return b;
    }
    internal static int Run()
    {
        Console.WriteLine(StringDecoder2.ResolveString(1902082391));
        Console.WriteLine(StringDecoder2.ResolveString(1902083768));
        // Key bytes 0 to 15. Data of 0, 1 and 15 bytes exercise the empty, single-byte and
        // partial-block paths of HashEngine.SipHash24 against fixed results.
        var ps=new byte[16];
        for(int i=0;i<16;i++)
        {
            ps[i]=(byte)i;
        }
        Check(StringDecoder2.ResolveString(1901899769),HashEngine.SipHash24(ps,new byte[0],0,0)==8246050544436514353UL,StringDecoder2.ResolveString(1902083795));
        Check(StringDecoder2.ResolveString(1902083818),HashEngine.SipHash24(ps,new byte[1],0,1)==8428550223375919101UL,StringDecoder2.ResolveString(1901882367));
        var ad=new byte[15];
        for(int i=0;i<15;i++)
        {
            ad[i]=(byte)i;
        }
        Check(StringDecoder2.ResolveString(1902083813),HashEngine.SipHash24(ps,ad,0,15)==11613035633349379557UL,StringDecoder2.ResolveString(1902083831));
        Console.WriteLine(StringDecoder2.ResolveString(1902083597));
        // The key comes from a fixed string and id 1001; the wrong-key check below derives another
        // key with 9999, which must fail verification.
        var key=FrameCodec.HashToId(StringDecoder2.ResolveString(1902083623),1001UL);
        CheckEqual(StringDecoder2.ResolveString(1901982716),FrameCodec.ToHexString(key),StringDecoder2.ResolveString(1902083663));
        Console.WriteLine(StringDecoder2.ResolveString(1902083680));
        var mac=FromHex(StringDecoder2.ResolveString(1902084021));
        // Every input to the session frame is fixed, so its full hex must match exactly; bytes 8
        // to 11 are also compared on their own, and the frame must be 55 bytes long.
        var hs=FrameCodec.BuildSessionFrame(key,1u,1001UL,1700000000000UL,0xDEADBEEFu,42UL,777UL,mac);
        CheckEqual(StringDecoder2.ResolveString(1902084058),FrameCodec.ToHexString(new byte[]{hs[8],hs[9],hs[10],hs[11]}),StringDecoder2.ResolveString(1902084071));
        CheckEqual(StringDecoder2.ResolveString(1902084080),FrameCodec.ToHexString(hs),StringDecoder2.ResolveString(1902083864));
        Check(StringDecoder2.ResolveString(1902083203),hs.Length==55,hs.Length.ToString());
        Console.WriteLine(StringDecoder2.ResolveString(1902083220));
        var dataPayload=FromHex(StringDecoder2.ResolveString(1902083321));
        // 4660 is passed as the second argument and is read back as the header Length below.
        var data=FrameCodec.BuildDataFrame(key,4660,5u,dataPayload,dataPayload.Length);
        CheckEqual(StringDecoder2.ResolveString(1902083094),FrameCodec.ToHexString(new byte[]{data[8],data[9],data[10],data[11]}),StringDecoder2.ResolveString(1902083123));
        CheckEqual(StringDecoder2.ResolveString(1902083148),FrameCodec.ToHexString(data),StringDecoder2.ResolveString(1902083154));
        Console.WriteLine(StringDecoder2.ResolveString(1902083479));
        Check(StringDecoder2.ResolveString(1902083510),FrameCodec.VerifyFrame(key,hs,hs.Length),StringDecoder2.ResolveString(1901907986));
        Check(StringDecoder2.ResolveString(1902083526),FrameCodec.VerifyFrame(key,data,data.Length),StringDecoder2.ResolveString(1901907986));
        Console.WriteLine(StringDecoder2.ResolveString(1902083540));
        // Each altered copy flips one bit, at the last byte, at byte 8 and at byte 4, and
        // VerifyFrame must reject all three.
        var bad=(byte[])data.Clone();
        bad[bad.Length-1]^=1;
        Check(StringDecoder2.ResolveString(1902083575),!FrameCodec.VerifyFrame(key,bad,bad.Length),StringDecoder2.ResolveString(1902083347));
        var bad2=(byte[])data.Clone();
        bad2[8]^=1;
        Check(StringDecoder2.ResolveString(1902083374),!FrameCodec.VerifyFrame(key,bad2,bad2.Length),StringDecoder2.ResolveString(1902083347));
        var bad3=(byte[])data.Clone();
        bad3[4]^=1;
        Check(StringDecoder2.ResolveString(1902083382),!FrameCodec.VerifyFrame(key,bad3,bad3.Length),StringDecoder2.ResolveString(1902083347));
        Check(StringDecoder2.ResolveString(1902083422),!FrameCodec.VerifyFrame(FrameCodec.HashToId(StringDecoder2.ResolveString(1902083623),9999UL),data,data.Length),StringDecoder2.ResolveString(1902083347));
        Console.WriteLine(StringDecoder2.ResolveString(1902083431));
        // The session frame's header must give back sequence 1, as passed, along with version 1,
        // type 0, flags 1 and length 0; the data frame must parse with flags 16.
        var ph=FrameCodec.ParseHeader(hs);
        Check(StringDecoder2.ResolveString(1902076559),ph.Version==1,ph.Version.ToString());
        Check(StringDecoder2.ResolveString(1902076574),ph.Type==0,ph.Type.ToString());
        Check(StringDecoder2.ResolveString(1902076591),ph.Flags==1,ph.Flags.ToString());
        Check(StringDecoder2.ResolveString(1902076595),ph.Length==0,ph.Length.ToString());
        Check(StringDecoder2.ResolveString(1902076622),ph.Sequence==1u,ph.Sequence.ToString());
        Check(StringDecoder2.ResolveString(1902076633),FrameCodec.ParseHeader(data).Flags==16,String.Empty);
        Check(StringDecoder2.ResolveString(1902076643),FrameCodec.ParseHeader(data).Length==4660,String.Empty);
        Console.WriteLine(StringDecoder2.ResolveString(1902076660));
        // Round trip: source id 42, sequence 0xDEADBEEF, IPv4 bytes 100, 64, 0 and 1, the MAC,
        // channel 24 and port 1374 must all come back unchanged from ParseDetailedPacket.
        var connect=FrameCodec.BuildConnectFrame(key,42,1u,0xDEADBEEFu,1700000001234UL,new byte[]{100,64,0,1},mac,24,1374);
        Check(StringDecoder2.ResolveString(1902076479),FrameCodec.VerifyFrame(key,connect,connect.Length),StringDecoder2.ResolveString(1901907986));
        FrameCodec.ParsedPacket parsed=FrameCodec.ParseDetailedPacket(connect);
        Check(StringDecoder2.ResolveString(1902076481),parsed.SourceId==42,parsed.SourceId.ToString());
        Check(StringDecoder2.ResolveString(1902076500),parsed.Sequence==0xDEADBEEFu,parsed.Sequence.ToString(StringDecoder2.ResolveString(1902089530)));
        CheckEqual(StringDecoder2.ResolveString(1902076541),parsed.Ipv4[0]+StringDecoder2.ResolveString(1901984198)+parsed.Ipv4[1]+StringDecoder2.ResolveString(1901984198)+parsed.Ipv4[2]+StringDecoder2.ResolveString(1901984198)+parsed.Ipv4[3],StringDecoder2.ResolveString(1902076805));
        CheckEqual(StringDecoder2.ResolveString(1902076820),FrameCodec.ToHexString(parsed.MacAddress),StringDecoder2.ResolveString(1902084021));
        Check(StringDecoder2.ResolveString(1902076849),parsed.Channel==24,parsed.Channel.ToString());
        Check(StringDecoder2.ResolveString(1902076869),parsed.Port==1374,parsed.Port.ToString());
        Console.WriteLine(StringDecoder2.ResolveString(1902076885));
        var heartbeat=FrameCodec.BuildHeartbeatFrame(key,42,10u);
        Check(StringDecoder2.ResolveString(1902076683),FrameCodec.VerifyFrame(key,heartbeat,heartbeat.Length),StringDecoder2.ResolveString(1901907986));
        // Heartbeat and probe frames are told apart at byte 12, which must be 4 and 3
        // respectively.
        Check(StringDecoder2.ResolveString(1902076700),heartbeat[12]==4,String.Empty);
        var probe=FrameCodec.BuildProbeFrame(key,42,11u);
        Check(StringDecoder2.ResolveString(1902076730),probe[12]==3,String.Empty);
        Console.WriteLine(StringDecoder2.ResolveString(1902076736));
        // A new IdCounter must hand out 1, 2 and 3 on its first three calls.
        var counter=new IdCounter();
        uint first=counter.Next();
        uint second=counter.Next();
        uint third=counter.Next();
        Check(StringDecoder2.ResolveString(1902076798),first==1u,first.ToString());
        Check(StringDecoder2.ResolveString(1902076047),second==2u&&third==3u,second.ToString()+StringDecoder2.ResolveString(1901978992)+third.ToString());
        Console.WriteLine(StringDecoder2.ResolveString(1902076063));
        // Payload bounds: 1389 bytes must throw ArgumentException and 1388 must build, which makes
        // 1388 the largest accepted payload.
        bool tooLargeThrew=false;
        try
        {
            FrameCodec.BuildDataFrame(key,1,1u,new byte[1389],1389);
        }
        catch(ArgumentException)
        {
            tooLargeThrew=true;
        }
        Check(StringDecoder2.ResolveString(1902076106),tooLargeThrew,StringDecoder2.ResolveString(1902076127));
        // Any exception from the 1388-byte build leaves maxFits false, so the check fails.
        bool maxFits=false;
        try
        {
            FrameCodec.BuildDataFrame(key,1,1u,new byte[1388],1388);
            maxFits=true;
        }
        catch
        {
        }
        Check(StringDecoder2.ResolveString(1902076139),maxFits,StringDecoder2.ResolveString(1901907986));
        Console.WriteLine(StringDecoder2.ResolveString(1902076152)+passed+StringDecoder2.ResolveString(1902076148)+failed+StringDecoder2.ResolveString(1902075908));
        return failed!=0?1:0;
    }
}
