/*
 * Scales a byte count down by powers of 1024 and joins the formatted number to a unit name from
 * Units.
 */
using System.Globalization;

internal static class ByteFormatter {
	private static readonly string[] Units= new string[] {StringDecoder2.ResolveString(1901969806),StringDecoder2.ResolveString(1901969827),StringDecoder2.ResolveString(1901969812),StringDecoder2.ResolveString(1901969821),StringDecoder2.ResolveString(1901969798),StringDecoder2.ResolveString(1901879228) };

	
	public static string FormatBytes(double bytes) {
		if(bytes<=0) {
			return StringDecoder2.ResolveString(1901976675);
		}
		double n=bytes;
		int i=0;
		// Stops at the last unit; for example 3,500,000 is divided twice, leaving about 3.34 with
		// index 2.
		while(n>=1024 && i<Units.Length-1) {
			n/=1024;
			i++;
		}
		// Unscaled values use their own number format.
		string s=(i==0)?n.ToString(StringDecoder2.ResolveString(1901971918),CultureInfo.InvariantCulture):n.ToString(StringDecoder2.ResolveString(1901976901),CultureInfo.InvariantCulture);
		return s+StringDecoder2.ResolveString(1901969626)+Units[i];
	}
}
