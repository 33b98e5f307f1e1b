/*
 * Tests for TbcBufProvider that write buffer files through Feed.Append, write the provider's XML
 * config into a fresh temporary working directory, initialize the provider against CoreServerStub,
 * and then poll GetData until the provider's reader thread has taken up the records. The test
 * asserts describe the behaviour: how fields map to value kinds, how values are converted by type,
 * how buffers are ordered, which answers are markers, and when the server's provider cache is
 * cleared. Mappings holds the field mappings and field settings that most tests share; StartWith
 * puts the buffer list in front of it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lanralin.Core;
using Lanralin.Core.TBufProvider;
using TbcFeed;
using Xunit;

// The provider's server reference and the current directory are process-wide: the tests stay in
// one class, so xunit runs them one at a time.
public class ProviderTests : IDisposable
{
    /// <summary>
    /// The Unix seconds stamped on every appended record, so the expected update time in
    /// Values_AreConvertedByTheFieldsType is fixed.
    /// </summary>
    private const int T0 = 1797000000;

    // Buffer files are named by full path: the reader threads of earlier tests keep running.
    private const string Mappings = @"
  <BvkTable>
    <Row Field='last' Bvk='LAST' />
    <Row Field='bid' Bvk='BID' />
    <Row Field='volume' Bvk='VOLUME' />
    <Row Field='vstr' Bvk='VOLUME' />
    <Row Field='updtime' Bvk='LAST_UPD' />
    <Row Field='plain' Bvk='ASK' />
    <Row Field='last' Bvk='BID' Seccode='1003' />
  </BvkTable>
  <Fields>
    <Field Symbol='Last' DataType='System.Double' Format='0.00' />
    <Field Symbol='volume' DataType='System.Int32' Align='Left' />
    <Field Symbol='vstr' DataType='System.String' RTL='false' />
    <Field Symbol='updtime' DataType='System.DateTime' Category='Internal' />
  </Fields>";

    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own directory and therefore
    /// its own buffer and config files.
    /// </summary>
    private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "tbcbuf-" + Guid.NewGuid().ToString("N"));
    private readonly string m_OldDir = Directory.GetCurrentDirectory();
    private readonly CoreServerStub m_Server = new CoreServerStub();
    private readonly TbcBufProvider m_Provider = new TbcBufProvider();

    public ProviderTests()
    {
        Directory.CreateDirectory(m_Dir);
        Directory.SetCurrentDirectory(m_Dir);
    }

    public void Dispose()
    {
        // The old directory is made current again before m_Dir is deleted, so the process is no
        // longer inside the folder being removed.
        Directory.SetCurrentDirectory(m_OldDir);
        Directory.Delete(m_Dir, true);
    }

    private string BufPath(string buf)
    {
        return Path.Combine(m_Dir, buf + ".buf");
    }

    private string BufElement(string buf, string attributes = "")
    {
        // For example, BufElement("a", "DeltaHours='3'") gives <Buf File='<m_Dir>/a.buf'
        // DeltaHours='3' />.
        return string.Format("<Buf File='{0}' {1}/>", BufPath(buf), attributes);
    }

    private void Append(string buf, string line)
    {
        Feed.Append(BufPath(buf), T0, line);
    }

    /// <summary>Writes the config that the test app settings name, then initializes the provider.</summary>
    private void Start(string config)
    {
        // With null, no config file is written, which is the case in the theory where there is
        // nothing to load.
        if (config != null)
        {
            File.WriteAllText("TbcBufTest.xml", "<TbcBufConfig>" + config + "</TbcBufConfig>");
        }
        // Initialize is expected to return true even when the config fails to load.
        Assert.True(m_Provider.Initialize(m_Server));
    }

    private void StartWith(string bufElements)
    {
        Start("<Buffers>" + bufElements + "</Buffers>" + Mappings);
    }

    private object Get(string seccode, string field)
    {
        return m_Provider.GetData("", new Item(seccode), new Field(field));
    }

    private static void WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms and gives up silently after 10 seconds; the caller's assert then
        // reports the failure.
        for (Stopwatch sw = Stopwatch.StartNew(); !condition() && sw.Elapsed < TimeSpan.FromSeconds(10); )
        {
            Thread.Sleep(20);
        }
    }

    private object WaitFor(string seccode, string field, object expected)
    {
        WaitUntil(() => expected.Equals(Get(seccode, field)));
        // Reads the value once more, so that after a timeout the assert shows the actual value
        // instead of a bare false.
        return Get(seccode, field);
    }

    [Fact]
    public void Initialize_LoadsTheConfigThatTheAppSettingsName()
    {
        // The record is written before Initialize, so it is read from the existing file.
        Append("a", "1001 LAST=12.5");
        StartWith(BufElement("a"));
        Assert.Equal("TbcBuf", m_Provider.GetName());
        Assert.Equal(12.5, WaitFor("1001", "last", 12.5));
    }

    [Theory]
    [InlineData(Mappings)]
    [InlineData("<Buffers></Buffers>" + Mappings)]
    [InlineData("<Buffers><Buf File='a.buf' /></Buffers>")]
    [InlineData("<Buffers>")]
    [InlineData(null)]
    public void AConfigThatFailsToLoad_StillInitializes_AndEveryAnswerIsNotFound(string config)
    {
        Append("a", "1001 LAST=12.5");
        // The Replace only affects the third case: it points that Buf at the file just written, so
        // the missing mappings are the only reason for NotFound there.
        Start(config == null ? null : config.Replace("a.buf", BufPath("a")));
        Assert.Same(CoreResult.NotFound, Get("1001", "last"));
    }

    [Fact]
    public void RecordsAppendedAfterInitialize_ArePickedUp()
    {
        Append("a", "1001 LAST=1");
        StartWith(BufElement("a"));
        Assert.Equal(1.0, WaitFor("1001", "last", 1.0));
        Append("a", "1002 LAST=2");
        Assert.Equal(2.0, WaitFor("1002", "last", 2.0));

        // A record that the feed has only half written is waited for, not read.
        Append("c", "1001 LAST=1");
        Append("c", "1002 LAST=2");
        Append("c", "1004 LAST=3");
        // File c gets three records so that its third carries the check word Feed writes for index
        // 2, which is the next index in a, since a holds two records.
        byte[] record = File.ReadAllBytes(BufPath("c")).Skip(2 * 126).ToArray();
        File.AppendAllBytes(BufPath("a"), record.Take(60).ToArray());
        Thread.Sleep(300);
        // Still answering 1.0 shows that the partial record neither reset the table nor was read.
        Assert.Equal(1.0, Get("1001", "last"));
        File.AppendAllBytes(BufPath("a"), record.Skip(60).ToArray());
        Assert.Equal(3.0, WaitFor("1004", "last", 3.0));
    }

    [Fact]
    public void ACheckWordThatDoesNotMatchItsIndex_ResetsTheTable_WhichIsRebuiltFromTheFirstRecord()
    {
        Append("a", "1001 LAST=1");
        StartWith(BufElement("a"));
        Assert.Equal(1.0, WaitFor("1001", "last", 1.0));
        // Two clears follow the start with one record; the mismatch is expected to add two more:
        // one when the table is emptied, one when record 0 is seen again as new.
        Assert.Equal(2, m_Server.CacheClears);

        // Record 0 again, at index 1: its check word is that of index 0.
        File.AppendAllBytes(BufPath("a"), File.ReadAllBytes(BufPath("a")));
        WaitUntil(() => m_Server.CacheClears >= 4);
        Assert.Equal(4, m_Server.CacheClears);
    }

    [Fact]
    public void Values_AreConvertedByTheFieldsType()
    {
        Append("a", "1001 LAST=12.5 VOLUME=300.7 ASK=2.25");
        StartWith(BufElement("a", "DeltaHours='3'"));
        // "plain" is neither configured nor known to the server: no type, read as double.
        Assert.Equal(2.25, WaitFor("1001", "plain", 2.25));
        Assert.Equal(12.5, Get("1001", "last"));
        // VOLUME=300.7 is stored as (3007 << 4) | 1; the Int32 field drops the decimals, 3007 / 10
        // = 300, while vstr, a String, gives the stored word itself as text, "48113".
        Assert.Equal(300, Get("1001", "volume"));
        Assert.Equal(((3007 << 4) | 1).ToString(), Get("1001", "vstr"));
        // The line has no LAST_UPD value, yet updtime answers: it is expected to be the record's
        // stamp T0, as local time plus DeltaHours 3.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(T0).LocalDateTime.AddHours(3), Get("1001", "updtime"));
    }

    [Fact]
    public void ASeccodesOwnRow_ComesBeforeTheGlobalOne_AndALeadingUnderscoreIsDropped()
    {
        Append("a", "1003 LAST=1 BID=2");
        Append("a", "1001 LAST=1 BID=2");
        StartWith(BufElement("a"));
        Assert.Equal(2.0, WaitFor("1001", "bid", 2.0));
        // 1003's own row maps last to BID, so its last answers the BID value 2.
        Assert.Equal(2.0, Get("1003", "last"));
        Assert.Equal(2.0, Get("1003", "bid"));
        Assert.Equal(1.0, Get("1001", "last"));
        Assert.Equal(2.0, Get("1001", "_bid"));
    }

    [Fact]
    public void TheFirstBufferThatHoldsAValueAnswers()
    {
        Append("a", "1001 LAST=1");
        Append("b", "1001 LAST=2");
        Append("b", "1002 LAST=3");
        StartWith(BufElement("a") + BufElement("b"));
        // Waiting for 1002, the last record in b, means b's earlier 1001 record has been read too,
        // so 1.0 for 1001 comes from a being listed first.
        Assert.Equal(3.0, WaitFor("1002", "last", 3.0));
        Assert.Equal(1.0, Get("1001", "last"));
    }

    [Fact]
    public void BadRequests_AnswerInvalidParametersOrNotFound()
    {
        Append("a", "1001 LAST=1");
        StartWith(BufElement("a"));
        Assert.Equal(1.0, WaitFor("1001", "last", 1.0));
        Assert.Same(CoreResult.InvalidParameters, m_Provider.GetData("", null, new Field("last")));
        Assert.Same(CoreResult.InvalidParameters, m_Provider.GetData("", new Item("1001"), null));
        // "abc" is not a numeric seccode; nosuch has no mapping; bid is mapped, but 1001 has no
        // BID value; 1002 is not in the buffer.
        Assert.Same(CoreResult.NotFound, Get("abc", "last"));
        Assert.Same(CoreResult.NotFound, Get("1001", "nosuch"));
        Assert.Same(CoreResult.NotFound, Get("1001", "bid"));
        Assert.Same(CoreResult.NotFound, Get("1002", "last"));
    }

    [Fact]
    public void GetAllFields_ListsTheConfiguredFieldsAsRead()
    {
        StartWith(BufElement("a"));
        var fields = m_Provider.GetAllFields("").ToDictionary(f => f.Symbol);
        // Only the Fields entries are listed, not the other BvkTable fields such as plain or bid,
        // and 'Last' is listed as "last".
        Assert.Equal(new[] { "last", "updtime", "volume", "vstr" }, fields.Keys.OrderBy(k => k));

        Assert.Equal(typeof(double), fields["last"].DataType);
        Assert.Equal("0.00", fields["last"].Formatter.FormatString);
        Assert.Equal(FieldAlignment.Right, fields["last"].Align);
        Assert.False(fields["last"].RightToLeft);
        Assert.False(fields["last"].IsInternal);

        Assert.Equal(FieldAlignment.Left, fields["volume"].Align);
        Assert.False(fields["vstr"].RightToLeft);
        Assert.True(fields["updtime"].RightToLeft);
        Assert.True(fields["updtime"].IsInternal);
        // updtime sets no Format, so it takes the default formatter for its DateTime type.
        Assert.Equal(Formatter.GetDefault(typeof(DateTime)).FormatString, fields["updtime"].Formatter.FormatString);
    }

    [Fact]
    public void GetFieldInfo_GivesAConfiguredField_AndNotFoundForOthers()
    {
        StartWith(BufElement("a"));
        Assert.Equal("last", ((FieldInfo)m_Provider.GetFieldInfo("", new Field("LAST"))).Symbol);
        // plain answers GetData but has no Fields entry and is unknown to the server, so
        // GetFieldInfo gives NotFound.
        Assert.Same(CoreResult.NotFound, m_Provider.GetFieldInfo("", new Field("plain")));
    }

    [Fact]
    public void AMappedFieldThatIsNotConfigured_TakesItsTypeFromTheServer()
    {
        m_Server.Fields["plain"] = new FieldInfo("plain", null, "Plain", null, null, typeof(int), null);
        Append("a", "1001 ASK=2.75");
        StartWith(BufElement("a"));
        // ASK=2.75 is stored as (275 << 4) | 2; the server's int type truncates it: 275 / 100 = 2.
        Assert.Equal(2, WaitFor("1001", "plain", 2));
    }

    [Fact]
    public void TheCacheIsClearedWhenASeccodeAndKindAreFirstSeen_NotWhenTheirValueIsReplaced()
    {
        Append("a", "1001 LAST=1");
        StartWith(BufElement("a"));
        Assert.Equal(1.0, WaitFor("1001", "last", 1.0));
        Assert.Equal(2, m_Server.CacheClears);

        Append("a", "1001 LAST=2");
        Assert.Equal(2.0, WaitFor("1001", "last", 2.0));
        Assert.Equal(2, m_Server.CacheClears);

        // A new value kind for a seccode already seen counts as first seen, so it adds one clear.
        Append("a", "1001 BID=3");
        Assert.Equal(3.0, WaitFor("1001", "bid", 3.0));
        Assert.Equal(3, m_Server.CacheClears);
    }
}
