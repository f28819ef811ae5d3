namespace PetaKeun3D.Desktop;

/// <summary>Awal konsol: satu perintah per jalan, tiap perintah satu tugas Lisensi.</summary>
internal static class Program
{
    /// <summary>Lisensi di folder keadaan, folder dibuat kalau belum ada.</summary>
    internal static Lisensi Buka(string folderKeadaan)
    {
        Directory.CreateDirectory(folderKeadaan);
        return new Lisensi(folderKeadaan);
    }

    private static async Task<int> Main(string[] args)
    {
        var lisensi = Buka(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PetaKeun3D"));
        string? pesan = null;
        switch (args.Length > 0 ? args[0] : "status")
        {
            case "masuk": pesan = await lisensi.MasukAsync(); break;
            case "perbarui": pesan = await lisensi.PerbaruiAsync(args.Length > 1 ? args[1] : "status"); break;
            case "beli": pesan = await lisensi.BeliAsync(); break;
            case "admin":
                var jumlah = await lisensi.RingkasanAdminAsync();
                if (jumlah is null) { pesan = "Ringkasan billing tidak tersedia."; break; }
                Console.WriteLine($"Jumlah pesanan: {jumlah}");
                return 0;
            case "keluar": lisensi.Keluar(); break;
            case "status":
                Console.WriteLine(lisensi.SudahMasuk ? $"Sudah masuk sebagai {lisensi.Email}." : "Belum masuk.");
                Console.WriteLine($"ID PC: {Lisensi.IdPc()}");
                Console.WriteLine($"Berkas token: {lisensi.BerkasToken} ({(File.Exists(lisensi.BerkasToken) ? "ada" : "belum ada")})");
                return 0;
            default:
                Console.WriteLine("Pakai: masuk | perbarui [aksi] | beli | admin | keluar | status");
                return 1;
        }
        Console.WriteLine(pesan ?? "Berhasil.");
        return pesan is null ? 0 : 1;
    }
}
