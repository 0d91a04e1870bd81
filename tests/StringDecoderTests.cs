using Xunit;

public class StringDecoderTests
{
    [Fact]
    public void HiddenStringsStandAsTheirPlaceholder()
    {
        string first = StringDecoder2.ResolveString(1901908178);
        Assert.Equal("OKW_1901908178", first);
        Assert.Same(first, StringDecoder2.ResolveString(1901908178));
        Assert.Equal("OKW_42", StringDecoder2.ResolveString(42));
    }
}
