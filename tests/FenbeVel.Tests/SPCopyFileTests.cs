/*
 * Tests copying rows between two shared parameter files and writing a change set back to disk.
 * SpSample writes each file into its own temp folder. Rows loads the file and turns each parameter
 * into a row. CopyRows filters the chosen rows against the target's rows and counts how many it
 * refuses. Apply then edits the file after a backup, keeping the file's encoding.
 */
using System.Text;

namespace FenbeVel.Tests;

public class SPCopyFileTests
{
    /// <summary>
    /// The target has one group with id 4, plus a Depth_B line with the same GUID as the sample's
    /// Depth_B.
    /// </summary>
    private const string Comparison =
        "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\nGROUP\t4\tData\r\n" +
        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n" +
        "PARAM\t22222222-2222-2222-2222-222222222222\tDepth_B\tLENGTH\t\t4\t1\t\t1\t0\r\n";

    /// <summary>
    /// Each call reloads the file, so the source and target lists never share row objects.
    /// </summary>
    private static List<SPCopyFileRow> Rows(string path) =>
        SPCopyFileEngine.Load(path).Parameters.Select(SPCopyFileRow.FromParameter).ToList();

    [Fact]
    public void SelectedRowsAreCopiedToTheOtherFileAndWrittenAfterABackup()
    {
        string input = SpSample.Write(), target = SpSample.Write(Comparison);
        byte[] before = File.ReadAllBytes(target);
        SPCopyFileDocument source = SPCopyFileEngine.Load(input);
        Assert.Equal(new[] { "Data", "Coordinates" }, source.Groups.Select(g => g.Name));
        Assert.Equal("Coordinates", source.Parameters[2].GroupName);

        List<SPCopyFileRow> rows = Rows(input);
        rows[1].IsSelected = rows[2].IsSelected = true;
        // Rows 1 and 2 are Depth_B and Easting; Depth_B already exists in the target, so it is
        // refused and only Easting is copied.
        List<SPCopyFileRow> copies = SPCopyFileViewModel.CopyRows(rows.Where(r => r.IsSelected), Rows(target), out int refused);
        Assert.Equal(1, refused);
        SPCopyFileRow copy = Assert.Single(copies);
        Assert.Equal(("Easting", SpSample.Easting, "Copied Pending"), (copy.ParameterName, copy.Guid, copy.Status));

        var changes = new SPCopyFileChangeSet();
        changes.RowsToAdd.Add(copy);
        changes.GroupsToAdd.Add(new SPCopyFileGroupModel { GroupName = "Coordinates", Status = "New" });
        SPCopyFileApplyResult result = SPCopyFileEngine.Apply(target, changes);

        // The backup holds the target's bytes from before the change.
        Assert.Equal(before, File.ReadAllBytes(result.BackupPath));
        // FF FE is the UTF-16 little-endian byte order mark; SpSample writes UTF-16 by default,
        // and Apply keeps that encoding.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(target).Take(2));
        SPCopyFileDocument written = SPCopyFileEngine.Load(target);
        // A new group takes the next id after the highest one in the file, 4.
        Assert.Equal("5", written.Groups.Single(g => g.Name == "Coordinates").Id);
        SPCopyFileParameter added = written.Parameters.Single(p => p.Guid == SpSample.Easting);
        // Parts follow the *PARAM header, so 6 is VISIBLE and 7 is DESCRIPTION; the copy keeps the
        // source's 0 and East.
        Assert.Equal(("Coordinates", "0", "East"), (added.GroupName, added.Parts[6], added.Parts[7]));
        Assert.StartsWith("Added 1 SP", result.Summary);
    }

    [Fact]
    public void CopyingRefusesNamesAndGuidsTheTargetHasAndLeavesDeletedRowsOut()
    {
        var target = new List<SPCopyFileRow>
        {
            new() { ParameterName = "depth_b", Guid = Guid.NewGuid() },
            new() { ParameterName = "Gone", Guid = SpSample.MarkA, Status = "Delete" },
        };
        var toCopy = new List<SPCopyFileRow>
        {
            new() { ParameterName = "Depth_B", Guid = SpSample.DepthB },
            new() { ParameterName = "Mark_A", Guid = SpSample.MarkA },
            new() { ParameterName = "Mark_A2", Guid = SpSample.MarkA },
            new() { ParameterName = "Easting", Guid = SpSample.Easting, Status = "Delete" },
        };

        // Depth_B is refused because its name matches "depth_b" regardless of case. The target's
        // GUID match is marked Delete, so it does not block Mark_A. Mark_A2 then repeats Mark_A's
        // GUID and is refused, which makes 2. The Easting row marked Delete is dropped without
        // counting.
        List<SPCopyFileRow> copies = SPCopyFileViewModel.CopyRows(toCopy, target, out int refused);

        Assert.Equal(new[] { "Mark_A" }, copies.Select(c => c.ParameterName));
        Assert.Equal(2, refused);
    }

    [Fact]
    public void ApplyDeletesByGuidAndDropsAGroupOnlyWithItsParameters()
    {
        // UTF-8 without a byte order mark, to show that a non-UTF-16 file keeps its encoding too.
        string path = SpSample.Write(encoding: new UTF8Encoding(false));
        List<SPCopyFileRow> rows = Rows(path);
        var dropGroup = new SPCopyFileChangeSet();
        dropGroup.GroupsToDelete.Add(new SPCopyFileGroupModel { GroupName = "data", Status = "Delete" });

        Assert.Throws<InvalidOperationException>(() => SPCopyFileEngine.Apply(path, dropGroup));
        // The refused Apply leaves only the original file in the folder, so no backup was written.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));

        var deleteOne = new SPCopyFileChangeSet();
        deleteOne.RowsToDelete.Add(rows[2]);
        deleteOne.RowsToAdd.Add(new SPCopyFileRow { ParameterName = "MARK_A", Guid = Guid.NewGuid(), DataType = "TEXT", SpFileGroup = "Data", Status = "New" });
        // rows[2] is Easting, which is deleted by its GUID; MARK_A clashes with Mark_A regardless
        // of case and is skipped.
        Assert.Contains("Skipped 1", SPCopyFileEngine.Apply(path, deleteOne).Summary);
        Assert.Equal(new[] { "Mark_A", "Depth_B" }, SPCopyFileEngine.Load(path).Parameters.Select(p => p.Name));

        dropGroup.DeleteParametersInGroups = true;
        // With the flag set, the group goes together with its parameters; Coordinates stays even
        // though Easting is already gone.
        SPCopyFileEngine.Apply(path, dropGroup);
        SPCopyFileDocument left = SPCopyFileEngine.Load(path);
        Assert.Empty(left.Parameters);
        Assert.Equal(new[] { "Coordinates" }, left.Groups.Select(g => g.Name));
        // The first byte is not FF, so the UTF-8 encoding survived.
        Assert.NotEqual(0xFF, File.ReadAllBytes(path)[0]);
    }

    [Fact]
    public void NewRowsGetTheDefaultFlagsAndTheirGroupIsMadeWhenMissing()
    {
        string path = SpSample.Write();
        var changes = new SPCopyFileChangeSet();
        changes.RowsToAdd.Add(new SPCopyFileRow { ParameterName = " Width ", Guid = Guid.NewGuid(), DataType = "LENGTH", SpFileGroup = "Sizes", Status = "New" });

        SPCopyFileEngine.Apply(path, changes);

        SPCopyFileDocument doc = SPCopyFileEngine.Load(path);
        SPCopyFileParameter width = doc.Parameters.Single(p => p.Name == "Width");
        // The padded name is trimmed, and the missing Sizes group is created with id 3, after 1
        // and 2; VISIBLE, USERMODIFIABLE and HIDEWHENNOVALUE default to 1, 1 and 0.
        Assert.Equal(("Sizes", "3", "1", "1", "0"), (width.GroupName, width.GroupId, width.Parts[6], width.Parts[8], width.Parts[9]));
    }

    [Fact]
    public void LoadRefusesAParamLineWithoutAGuid()
    {
        // Easting's GUID is replaced with a non-GUID, and Load rejects the whole file.
        string path = SpSample.Write(SpSample.Text.Replace("33333333-3333-3333-3333-333333333333", "x"));
        Assert.Throws<InvalidDataException>(() => SPCopyFileEngine.Load(path));
    }
}
