/*
 * Tests of LabReportGeneration. Each row queued in LabReportPrint_Queue is expected to be fetched
 * from the stub report page and saved as pdfPath/Folder/File. isPrint should then be set to 1
 * after one attempt, whether or not a file was written.
 */
using System.IO;
using System.Threading;
using DataServer.LocalApp;
using Xunit;

public class LabReportGenerationTests
{
    static LabReportGenerationTests()
    {
        new LabReportGeneration().load();
    }

    static int Queue(string labNo, string folder, string file)
    {
        return Db.Int("insert into LabReportPrint_Queue (ledgertransactionno, Folder, File) values (@p0, @p1, @p2); select last_insert_id()", labNo, folder, file);
    }

    static int IsPrint(int id)
    {
        return Db.Int("select isPrint from LabReportPrint_Queue where id=@p0", id);
    }

    [Fact]
    public void SavesEachQueuedReportOnce()
    {
        // A fresh folder and lab numbers for each test keep files from earlier runs from passing
        // the checks.
        string folder = Db.NewId(), lab1 = Db.NewId(), lab2 = Db.NewId();
        int id1 = Queue(lab1, folder, "first.pdf"), id2 = Queue(lab2, folder, "second.pdf");

        Assert.True(Db.WaitFor(() => IsPrint(id1) == 1 && IsPrint(id2) == 1));
        string pdf1 = File.ReadAllText(Path.Combine(Util.getApp("pdfPath"), folder, "first.pdf"));
        string pdf2 = File.ReadAllText(Path.Combine(Util.getApp("pdfPath"), folder, "second.pdf"));
        Assert.StartsWith("%PDF", pdf1);
        Assert.Contains("LabNo " + lab1, pdf1);
        Assert.Contains("LabNo " + lab2, pdf2);

        // isPrint still being 1 after 2 more seconds is how the test checks that each row was
        // handled only once.
        Thread.Sleep(2000);
        Assert.Equal(1, IsPrint(id1));
        Assert.Equal(1, IsPrint(id2));
    }

    [Fact]
    public void RefusedReportWritesNoFileButCountsTheAttempt()
    {
        string folder = Db.NewId();
        // An empty lab number makes the stub answer 400, yet isPrint is still expected to reach 1,
        // with no file saved.
        int id = Queue("", folder, "refused.pdf");

        Assert.True(Db.WaitFor(() => IsPrint(id) == 1));
        Assert.False(File.Exists(Path.Combine(Util.getApp("pdfPath"), folder, "refused.pdf")));
    }
}
