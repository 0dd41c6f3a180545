using System;
using SynoVel;

// What a COM client of SynoVel does: open a PDF, load the key, sign page 1, save, read the signatures back.
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: SignPdf file.pdf");
            return 2;
        }
        var signer = new PdfSigner();
        var failed = Report("Open", signer.Open(args[0], null, null), signer);
        failed |= Report("LoadUkey", signer.LoadUkey(), signer);
        failed |= Report("SingleSign", signer.SingleSign(1, 100, 100, 120, 120), signer);
        failed |= Report("Save", signer.Save(args[0], null, null), signer);
        foreach (var signature in signer.GetSignatures())
            Console.WriteLine("signature {0}: {1}, {2}", signature.Number, signature.Validation, signature.Certificate?.Subject);
        Console.WriteLine("{0} signature(s)", signer.SignatureCount);
        signer.Close();
        return failed ? 1 : 0;
    }

    private static bool Report(string step, Error error, IPdfSigner signer)
    {
        Console.WriteLine("{0}: {1} {2}", step, error, signer.LastErrorDetail);
        return error != Error.Ok;
    }
}
