/*
 * Tests of ICMR. Each test inserts centre and covid19 rows with fresh ids. The processor, started
 * once in the static constructor, is expected to log in to the stub portal with the centre's user
 * and password and submit each record. It should set isSync to 1 on success and to -1 with the
 * portal's reply on refusal, and leave it at 0 when the centre cannot log in.
 */
using System.Threading;
using BLL.LocalApp;
using Xunit;

// The stand-in portal that run.sh starts knows the accounts LAB01/lab01pass, LAB02 (empty password)
// and LAB03, whose password needs encoding in the login form.
public class ICMRTests
{
    static ICMRTests()
    {
        new ICMR().load();
    }

    static string Centre(string user, string password)
    {
        string centre = Db.NewId();
        Db.Run("insert into Centre_Master values (@p0, @p1, @p2)", centre, user, password);
        return centre;
    }

    static int Record(string centre, string patientName)
    {
        string labNo = Db.NewId();
        Db.Run("insert into f_ledgertransaction values (@p0, @p1)", labNo, centre);
        // LedgertransactionID links the record through f_ledgertransaction to its centre, and so
        // to the account used to log in.
        return Db.Int("insert into covid19 (LedgertransactionID, LimsStatus, patient_id, patient_name, symptoms) values (@p0, 2, @p0, @p1, 'Fever,Cough'); select last_insert_id()", labNo, patientName);
    }

    static int IsSync(int id)
    {
        return Db.Int("select isSync from covid19 where id=@p0", id);
    }

    static string Response(int id)
    {
        return (string)Db.Run("select response from covid19 where id=@p0", id);
    }

    [Fact]
    public void SubmitsEachPendingRecord()
    {
        string centre = Centre("LAB01", "lab01pass");
        int id1 = Record(centre, "Asha Rao"), id2 = Record(centre, "Ravi Kumar");
        // This password holds & + and %, which the stub's form parser splits on or decodes, so the
        // login succeeds only if the form body encodes them.
        int id3 = Record(Centre("LAB03", "lab&03+pass=%"), "Meera Das");

        Assert.True(Db.WaitFor(() => IsSync(id1) == 1 && IsSync(id2) == 1 && IsSync(id3) == 1));
        Assert.Equal("Record successfully submitted", Response(id1));
        Assert.Equal("Record successfully submitted", Response(id2));
    }

    [Fact]
    public void RecordThePortalRefusesIsMarkedFailed()
    {
        int id = Record(Centre("LAB01", "lab01pass"), "");

        Assert.True(Db.WaitFor(() => IsSync(id) == -1));
        Assert.Contains("patient_name is required", Response(id));
    }

    [Fact]
    public void RecordsOfACentreNotLoggedInStayPending()
    {
        int refusedLogin = Record(Centre("LAB01", "wrong"), "Asha Rao");
        // The stub would accept LAB02 with an empty password, so this record staying at 0 shows
        // that a centre with no password is expected to be skipped.
        int noPassword = Record(Centre("LAB02", ""), "Ravi Kumar");

        // Nothing should change here, so the test waits a fixed 3 seconds instead of polling for a
        // change.
        Thread.Sleep(3000);
        Assert.Equal(0, IsSync(refusedLogin));
        Assert.Equal(0, IsSync(noPassword));
    }
}
