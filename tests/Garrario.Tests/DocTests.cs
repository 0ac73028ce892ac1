/*
 * Document text (TextExtract), QR pictures (Qr) and the theme switch (T). Each document is a
 * fixture the test writes itself: zip parts for docx/xlsx/pptx/hwpx, an HWP 5 compound file made
 * with OpenMcdf, a PDF from PdfPig's builder, text in UTF-8 with and without BOM and in CP949.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Garrario;
using OpenMcdf;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

/// <summary>
/// Each test gets its own instance, so every test writes its fixtures into a fresh temp folder, and
/// Dispose removes that folder.
/// </summary>
public class DocTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "czdoc_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public DocTests() { Directory.CreateDirectory(dir); }
    /// <summary>
    /// Delete errors are swallowed so that a file still held open cannot turn cleanup into a test
    /// failure.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Arguments alternate entry name and entry text, so an odd count reads past the end. Entries
    /// keep the given order, which the pptx and hwpx cases use to store later parts first.
    /// </summary>
    string Zip(string name, params string[] parts) {
        string p = Path.Combine(dir, name);
        using (var z = ZipFile.Open(p, ZipArchiveMode.Create))
            for (int i = 0; i < parts.Length; i += 2)
                using (var w = new StreamWriter(z.CreateEntry(parts[i]).Open())) w.Write(parts[i + 1]);
        return p;
    }

    [Theory]
    [InlineData("utf8")] [InlineData("bom")] [InlineData("cp949")]
    public void TextAndCsvDecode(string enc) {
        string p = Path.Combine(dir, "표.csv"), s = "이름,값\n무지개사과,30\n";
        // With true, GetPreamble yields the three UTF-8 mark bytes; with false it is empty, so the
        // utf8 and bom cases differ only by that prefix.
        byte[] b = enc == "cp949" ? Encoding.GetEncoding(949).GetBytes(s) : new UTF8Encoding(enc == "bom").GetPreamble().Concat(Encoding.UTF8.GetBytes(s)).ToArray();
        File.WriteAllBytes(p, b);
        Assert.Equal(s, TextExtract.Extract(p, 1000));
        // The limit counts characters, not bytes: 3 gives 이름, in every encoding, though a syllable
        // is three bytes in UTF-8 and two in CP949.
        Assert.Equal("이름,", TextExtract.Extract(p, 3));
    }

    [Fact]
    public void DocxPptxHwpxText() {
        // Tab stops in pPr give no text, the run's w:tab becomes a tab, the trailing space
        // survives, the PAGE field code is dropped and each paragraph ends with a newline.
        string d = Zip("계약.docx", "word/document.xml",
            "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body>" +
            "<w:p><w:pPr><w:tabs><w:tab w:val='left' w:pos='720'/></w:tabs></w:pPr><w:r><w:t>별빛</w:t><w:tab/><w:t xml:space='preserve'>망원경 </w:t></w:r></w:p>" +
            "<w:p><w:r><w:instrText>PAGE</w:instrText><w:t>둘째</w:t></w:r></w:p></w:body></w:document>");
        Assert.Equal("별빛\t망원경 \n둘째\n", TextExtract.Extract(d, 1000));
        const string a = "<p:sld xmlns:p='p' xmlns:a='a'><a:p><a:r><a:t>{0}</a:t></a:r></a:p></p:sld>";
        // slide10 is stored first and sorts before slide2 as a string, so 둘 before 열 shows slides
        // are ordered by number.
        string x = Zip("발표.pptx", "ppt/slides/slide10.xml", string.Format(a, "열"), "ppt/slides/slide2.xml", string.Format(a, "둘"));
        Assert.Equal("둘\n열\n", TextExtract.Extract(x, 1000));
        // section1 is stored before section0 yet comes out second; the preview entry comes back
        // whole, three bytes.
        string h = Zip("문서.hwpx", "Contents/section1.xml", "<hs:sec xmlns:hs='s' xmlns:hp='p'><hp:p><hp:run><hp:t>뒤</hp:t></hp:run></hp:p></hs:sec>",
            "Contents/section0.xml", "<hs:sec xmlns:hs='s' xmlns:hp='p'><hp:p><hp:run><hp:t>앞<hp:tab/>글</hp:t></hp:run></hp:p></hs:sec>",
            "Preview/PrvImage.png", "png");
        Assert.Equal("앞\t글\n뒤\n", TextExtract.Extract(h, 1000));
        Assert.Equal(3, TextExtract.HwpPreviewImage(h).Length);
    }

    [Fact]
    public void XlsxRowsKeepEmptyCells() {
        // The sheet is reached through rId7, not a fixed name. Shared string 1 joins its runs into
        // 배즙 and drops rPh. Missing B1 leaves an empty field, and row 2 starting at B2 begins with
        // a tab.
        string p = Zip("표.xlsx",
            "xl/workbook.xml", "<workbook xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><sheets><sheet name='가계부' sheetId='1' r:id='rId7'/></sheets></workbook>",
            "xl/_rels/workbook.xml.rels", "<Relationships><Relationship Id='rId7' Target='worksheets/data.xml'/></Relationships>",
            "xl/sharedStrings.xml", "<sst><si><t>사과</t></si><si><r><t>배</t></r><r><t>즙</t></r><rPh><t>ハイ</t></rPh></si></sst>",
            "xl/worksheets/data.xml", "<worksheet><sheetData><row r='1'><c r='A1' t='s'><v>0</v></c><c r='C1'><v>30</v></c></row>" +
            "<row r='2'><c r='B2' t='s'><v>1</v></c><c r='C2' t='inlineStr'><is><t>글</t></is></c></row></sheetData></worksheet>");
        Assert.Equal("[가계부]\n사과\t\t30\n\t배즙\t글\n", TextExtract.Extract(p, 1000));
    }

    /// <summary>
    /// The tag sits in the low bits and the length from bit 20 up, a 12-bit field, so data must
    /// stay under 4096 bytes. Rec(67, text) with 13 UTF-16 characters gives 67 | 26&lt;&lt;20 =
    /// 27263043.
    /// </summary>
    static byte[] Rec(int tag, byte[] data) {
        return BitConverter.GetBytes(tag | data.Length << 20).Concat(data).ToArray();
    }
    string Hwp(int flags) {
        string p = Path.Combine(dir, "보고서" + flags + ".hwp");
        using (var root = RootStorage.Create(p)) {
            var head = new byte[256]; Encoding.ASCII.GetBytes("HWP Document File").CopyTo(head, 0);
            head[35] = 5; BitConverter.GetBytes(flags).CopyTo(head, 36);
            using (var s = root.CreateStream("FileHeader")) s.Write(head, 0, head.Length);
            // 문단 머리(66)는 건너뛰고, 글(67)의 탭(9)은 여덟 글자, 문단 끝(13)은 한 글자
            var text = Encoding.Unicode.GetBytes("한글\t123456\t본문\r");
            // The expected 한글\t본문\n shows the tag-66 record is skipped and the six digits inside
            // the tab's eight characters are dropped.
            var recs = Rec(66, new byte[22]).Concat(Rec(67, text)).ToArray();
            var m = new MemoryStream();
            // The raw deflate has no zlib header. Disposing z flushes the last block before
            // ToArray, and leaveOpen keeps m readable afterwards.
            using (var z = new DeflateStream(m, CompressionMode.Compress, true)) z.Write(recs, 0, recs.Length);
            using (var s = root.CreateStorage("BodyText").CreateStream("Section0")) s.Write(m.ToArray(), 0, (int)m.Length);
            using (var s = root.CreateStream("PrvImage")) s.Write(new byte[5], 0, 5);
        }
        return p;
    }

    [Fact]
    public void HwpCompressedSectionAndLockedOnes() {
        string p = Hwp(1), why;
        Assert.Equal("한글\t본문\n", TextExtract.Extract(p, 1000, out why));
        Assert.Null(why);
        Assert.Equal(5, TextExtract.HwpPreviewImage(p).Length);
        // Flags 3 keeps the compressed bit and adds one that makes Extract return null with the
        // locked reason.
        Assert.Null(TextExtract.Extract(Hwp(3), 1000, out why));
        Assert.Equal("암호가 걸린 문서", why);
        // 암호를 건 docx 는 zip 이 아니라 복합 파일이다
        string d = Path.Combine(dir, "잠금.docx");
        // The .docx name hides a compound file, which must yield the locked reason rather than a
        // zip failure.
        using (var root = RootStorage.Create(d)) using (var s = root.CreateStream("EncryptedPackage")) s.Write(new byte[8], 0, 8);
        Assert.Null(TextExtract.Extract(d, 1000, out why));
        Assert.Equal("암호가 걸린 문서", why);
    }

    [Fact]
    public void PdfPagesInOrder() {
        var b = new PdfDocumentBuilder();
        var f = b.AddStandard14Font(Standard14Font.Helvetica);
        b.AddPage(PageSize.A4).AddText("First page", 12, new PdfPoint(50, 700), f);
        b.AddPage(PageSize.A4).AddText("Second page", 12, new PdfPoint(50, 700), f);
        string p = Path.Combine(dir, "a.pdf"), why;
        File.WriteAllBytes(p, b.Build());
        Assert.Equal("First page\n\nSecond page\n\n", TextExtract.Extract(p, 1000, out why));
        Assert.Null(why);
    }

    [Fact]
    public void SupportsAndZipListing() {
        Assert.True(TextExtract.Supports(".PDF"));
        Assert.False(TextExtract.Supports(".zip"));
        Assert.False(TextExtract.Supports(""));
        string p = Path.Combine(dir, "묶음.zip");
        // The entry name is stored in CP949, so the listing must decode it back to Korean.
        using (var z = new ZipArchive(File.Create(p), ZipArchiveMode.Create, false, Encoding.GetEncoding(949)))
            using (var w = new StreamWriter(z.CreateEntry("사진/가.txt").Open())) w.Write("abc");
        Assert.Equal("사진/가.txt\t3 B", TextExtract.ZipListing(p, 10));
    }

    [Fact]
    public void QrDecodesBackToItsText() {
        const string url = "http://172.30.1.92:7979/?k=234567";
        using (Bitmap b = Qr.Draw(url, 230)) {
            Assert.Equal(230, b.Width);
            Assert.Equal(url, new ZXing.BarcodeReader().Decode(b).Text);
        }
    }

    [Fact]
    public void ThemeDarkDiffersFromLight() {
        T.ApplyTheme("dark");
        // Color is a struct, so bg and fg keep the dark values after light is applied.
        Color bg = T.Bg, fg = T.Fg; bool dark = T.Dark;
        T.ApplyTheme("light");
        Assert.True(dark && !T.Dark);
        Assert.NotEqual(bg, T.Bg);
        Assert.NotEqual(fg, T.Fg);
    }
}
