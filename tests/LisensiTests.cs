using Xunit;

namespace PetaKeun3D.Desktop.Tests;

/// <summary>Tugas Lisensi tanpa server, di folder keadaan sementara.</summary>
public class LisensiTests
{
    internal static string FolderBaru() => Path.Combine(Path.GetTempPath(), "pk3d-uji-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task BelumMasuk_SemuaTugasServerDitolak()
    {
        var lisensi = Program.Buka(FolderBaru());
        Assert.False(lisensi.SudahMasuk);
        Assert.Equal("Belum masuk.", await lisensi.PerbaruiAsync());
        Assert.Equal("Masuk dengan Google dulu.", await lisensi.BeliAsync());
        Assert.Null(await lisensi.RingkasanAdminAsync());
    }

    [Fact]
    public void IdPc_StabilDan64Hex()
    {
        var id = Lisensi.IdPc();
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.Equal(id, Lisensi.IdPc());
    }

    [Fact]
    public void SesiRusak_DihapusDanBelumMasuk()
    {
        var folder = FolderBaru();
        Directory.CreateDirectory(folder);
        var sesi = Path.Combine(folder, "sesi.dat");
        File.WriteAllBytes(sesi, new byte[64]);
        Assert.False(Program.Buka(folder).SudahMasuk);
        Assert.False(File.Exists(sesi));
    }
}
