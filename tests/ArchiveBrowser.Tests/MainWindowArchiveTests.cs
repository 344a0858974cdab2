/*
 * Opens archives given on the command line in the main window and checks their listing: a plain
 * archive at once, a protected one after a wrong and then a right password, and folder navigation
 * through the address box and keys. Window helpers such as Start, Pump, Answer and Names come from
 * MainWindowKit.
 */
using ArchiveBrowser;
using static MainWindowKit;

public class MainWindowArchiveTests
{
    [Fact]
    public void OpensAnArchiveGivenOnTheCommandLineAndAsksForTheProtectedOnesPassword()
    {
        string folder = NewFolder("d/f.txt", "r.txt");
        string plain = NewArchive(folder, "plain.ace", null, "d", "r.txt");
        string locked = NewArchive(folder, "locked.ace", "right", "d", "r.txt");
        using (MainForm form = Start(plain))
            Pump(() => Names(form).SequenceEqual(["d", "r.txt"]));

        string? refusal = null;
        // The three answers expect, in turn, a password prompt answered wrongly, a message box
        // whose private msgbox_text field is captured, and a second prompt answered with the right
        // password.
        List<Form> dialogs = Answer(
            password => { Assert.IsType<PasswordForm>(password); Type(password, 0, "wrong"); Close(password, DialogResult.OK); },
            message => { refusal = (string?)message.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(message); Close(message, DialogResult.OK); },
            password => { Type(password, 0, "right"); Close(password, DialogResult.OK); });
        using (MainForm form = Start(locked))
        {
            Pump(() => Names(form).SequenceEqual(["d", "r.txt"]));
            Assert.Equal(3, dialogs.Count);
            // The wrong password must be reported with the default message of
            // ArchiveIntegrityException.
            Assert.Equal(new Archiving.ArchiveIntegrityException().Message, refusal);
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ListsTheDirectChildrenOfEachArchiveFolderAndMovesUpAndBack()
    {
        string folder = NewFolder("a/x.txt", "a/b/y.txt", "ab/z.txt", "a.txt");
        // ab begins with the same letter as a, so listing a also checks that ab/z.txt is not taken
        // for a child of a.
        string archive = NewArchive(folder, "tree.ace", null, "a", "ab", "a.txt");
        using MainForm form = Start(archive);
        Pump(() => Names(form).SequenceEqual(["a", "ab", "a.txt"]));
        TextBox address = All(form).OfType<TextBox>().First();
        // An archive path followed by /a in the address box opens folder a, whose direct children
        // are b and x.txt, without b/y.txt.
        address.Text = archive + "/a";
        Key(address, Keys.Return);
        Pump(() => Names(form).SequenceEqual(["b", "x.txt"]));
        // Alt+Up goes to the archive's root, then Alt+Left goes back to folder a.
        Key(form, Keys.Alt | Keys.Up);
        Pump(() => Names(form).SequenceEqual(["a", "ab", "a.txt"]));
        Key(form, Keys.Alt | Keys.Left);
        Pump(() => Names(form).SequenceEqual(["b", "x.txt"]));
        form.Close();
        Directory.Delete(folder, true);
    }
}
