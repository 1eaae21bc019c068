/*
 * Checks storing a preset on a unit slot, and the recall test that learns which program number
 * recalls which slot.
 */
namespace M350Remote.Tests;

public class StoreTests : WindowTest
{
    [AvaloniaFact]
    public async Task Store_sends_the_preset_marks_its_slot_and_tests_the_recall()
    {
        var w = Open();
        int i = Index(w, "Big Hall");
        w.TestSelect(i);
        Click(Button(w, "Store on M350…"));
        var d = await Dialog(w, "Store on M350");
        Click(Button(d, "Send to M350"));
        // Sending while not connected only shows this hint in the dialog.
        Assert.True(Find<TextBlock>(d, t => t.Text == "Connect to the M350 first (top bar).").IsVisible);

        w.Settings.CheckOnConnect = false;
        w.TestConnect();
        // Preset 0 is marked on slot 7 first, so storing Big Hall there takes the tag from it.
        w.MarkStored(0, 7);
        Find<NumericUpDown>(d, _ => true).Value = 7;
        Click(Button(d, "Send to M350"));
        Assert.Equal(Cc((50, 14), (82, 0), (51, 1), (83, 127), (12, 64), (13, 60), (14, 64), (16, 64), (17, 64),
                        (18, 80), (19, 104), (20, 64), (15, 0), (81, 0)), Sent());
        Click(Button(d, "Yes, it stopped blinking"));
        Assert.Equal(("M350 07", ""), (w.TestTag(i), w.TestTag(0)));
        Assert.Equal(7, AppSettings.Load().Presets[i].M350Slot);

        // The recall test switches both engines off, then recalls slot 7 as program 6.
        int from = Sent().Length;
        Click(Button(d, "Run Recall Test"));
        await Until(() => Sent(from).Length == 8);
        Assert.Equal([.. Cc((82, 0), (83, 0)), 0xCC, 6], Sent(from));
        // The display showed 06: the unit counts one higher, so program 7 recalls slot 7.
        await Answer(w, "Store on M350", "06");
        Assert.Equal([0xCC, 7], Sent(from + 8));
        // The display showing 06 for program 6 is expected to save an offset of one as
        // ProgramForPreset1.
        Assert.Equal(1, AppSettings.Load().ProgramForPreset1);
    }

    [AvaloniaFact]
    public void Program_numbers_count_from_the_one_for_preset_1_within_0_to_127()
    {
        var w = Open();
        // ProgramFor is expected to give slot − 1 + ProgramForPreset1 within 0–127. With 0, slot 5
        // gives 4, slot 0 gives −1 held to 0, and slot 200 gives 127.
        Assert.Equal((4, 0, 127), (w.ProgramFor(5), w.ProgramFor(0), w.ProgramFor(200)));
        w.Settings.ProgramForPreset1 = 1;
        Assert.Equal(5, w.ProgramFor(5));
    }
}
