/*
 * xUnit tests for the seven message types and for Module1's _RENRETOR_MSG helpers. They check each
 * type's Cmd code and release method. They also check how ResetMessageBlock, SetMessageString and
 * CopyMessageBlock fill, cut, empty and copy the record's text fields. Each record test calls
 * ResetMessageBlock before it reads any field.
 */
using SymbolMessages;
using Xunit;

public unsafe class MessageTests
{
    [Fact]
    public void EachMessageCarriesItsCode()
    {
        Assert.Equal(1, new MceCmdState().Cmd);
        Assert.Equal(2, new MceCmdEULA().Cmd);
        Assert.Equal(3, new MceCmdAlert().Cmd);
        Assert.Equal(4, new MceCmdHTML().Cmd);
        Assert.Equal(5, new MceCmdAlertExtenders().Cmd);
        Assert.Equal(6, new MceCmdExtenders().Cmd);
        Assert.Equal(7, new MceCmdAlertToDesktop().Cmd);
    }

    [Fact]
    public void EachMessageReleases()
    {
        new MceCmdState().ReleaseState();
        new MceCmdEULA().ReleaseEula();
        new MceCmdAlert().ReleaseAlert();
        new MceCmdHTML().ReleaseHtml();
        new MceCmdAlertExtenders().ReleaseAlertExtenders();
        new MceCmdExtenders().ReleaseExtenders();
        new MceCmdAlertToDesktop().ReleaseAlertToDesktop();
    }

    [Fact]
    public void RecordTextIsResetSetAndCopied()
    {
        _RENRETOR_MSG source, copy;
        Module1.ResetMessageBlock(&source);
        // Besides clearing the text fields, the reset sets Value2 to 65536.
        Assert.Equal(65536, source.Value2);
        source.Value0 = 9;
        fixed (char* hello = "hello")
        {
            // Field index 0 is Text0 and index 4 is Text4; the call returns 65536 when it stores
            // text.
            Assert.Equal(65536U, Module1.SetMessageString(&source, 0, hello));
            Assert.Equal(65536U, Module1.SetMessageString(&source, 4, hello));
        }
        Module1.ResetMessageBlock(&copy);
        // Copies the ints and every text field; Text1 stays empty because the source's Text1 was
        // only reset.
        Module1.CopyMessageBlock(&copy, &source);
        Assert.Equal(9, copy.Value0);
        // new string(char*) reads up to the first null, so these checks also show that each field
        // ends with a terminator.
        Assert.Equal("hello", new string(copy.Text0));
        Assert.Equal("", new string(copy.Text1));
        Assert.Equal("hello", new string(copy.Text4));
    }

    [Fact]
    public void RecordTextIsCutToTheField()
    {
        _RENRETOR_MSG msg;
        Module1.ResetMessageBlock(&msg);
        fixed (char* longText = new string('x', 300), exact = new string('y', 257))
        {
            // Text1 has 257 chars, which is room for 256 plus the terminating null, so a 300-char
            // input is cut to 256.
            Assert.Equal(65536U, Module1.SetMessageString(&msg, 1, longText));
            Assert.Equal(256, new string(msg.Text1).Length);
            // An input exactly as long as the field, 257 chars, is also cut to 256 to leave room
            // for the null.
            Assert.Equal(65536U, Module1.SetMessageString(&msg, 2, exact));
            Assert.Equal(new string('y', 256), new string(msg.Text2));
        }
    }

    [Fact]
    public void EmptyOrNullTextEmptiesTheField()
    {
        _RENRETOR_MSG msg;
        Module1.ResetMessageBlock(&msg);
        fixed (char* text = "text", empty = "")
        {
            Module1.SetMessageString(&msg, 3, text);
            // Empty text gives 65537 rather than 65536 and clears text that was already in the
            // field.
            Assert.Equal(65537U, Module1.SetMessageString(&msg, 3, empty));
            Assert.Equal("", new string(msg.Text3));
            Module1.SetMessageString(&msg, 3, text);
            Assert.Equal(65537U, Module1.SetMessageString(&msg, 3, null));
            Assert.Equal("", new string(msg.Text3));
        }
    }

    [Fact]
    public void BadFieldOrNullRecordLeavesTheRecord()
    {
        _RENRETOR_MSG msg;
        Module1.ResetMessageBlock(&msg);
        fixed (char* text = "text")
        {
            // A field index outside 0 to 4, or a null record, gives 0x80010003; the checks after
            // the block show that nothing was written.
            Assert.Equal(0x80010003U, Module1.SetMessageString(&msg, 5, text));
            Assert.Equal(0x80010003U, Module1.SetMessageString(&msg, -1, text));
            Assert.Equal(0x80010003U, Module1.SetMessageString(null, 0, text));
        }
        Assert.Equal("", new string(msg.Text0));
        Assert.Equal("", new string(msg.Text4));
    }
}
