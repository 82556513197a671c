/*
 * Tests Deck by writing small deck files in three layouts and loading them: a self-describing
 * format with value and suit per card, a format of length-prefixed PNGs, and a big-endian planar
 * format with a palette and optional hold-and-modify pixels. Every loaded image is identified by
 * sampling one painted pixel and comparing it with its Shade, and AssertDeck runs the checks
 * shared by all three layouts. Other tests cover rejected files, dealing with Pick, Resize and
 * Card.LoadImage. Each test instance gets its own temporary directory, which Dispose deletes with
 * everything in it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using org.daldelin.win.WizSolitaire.Utils;
using Xunit;

namespace Tests {
    // Deck files are written here in the layouts that Deck.Load reads. Every image has its own
    // colour: Shade(BACK) for the back, Shade(PLACEHOLDER) for placeholders and Shade(4 + i) for
    // card i of the order clubs, diamonds, hearts, spades of value 1, then of value 2 and so on.
    public class DeckTests : IDisposable {
        /// <summary>
        /// Shade indices below 4, so none of them collides with a card's 4 + i. DUMMY marks the two
        /// leading images of the planar file and the replacement image in the LoadImage test.
        /// </summary>
        const int BACK = 1, PLACEHOLDER = 2, DUMMY = 3;
        static readonly Size SMALL = new Size(4, 6);
        /// <summary>
        /// A new Guid per instance means every test writes into a fresh directory of its own.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "decktests-" + Guid.NewGuid());

        public DeckTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Red rises and green falls by 4 per step, e.g. k = 4 gives (16, 239, 128) and the largest
        /// palette index 63 gives (252, 3, 128), so every k used stays within 0 to 255.
        /// </summary>
        static Color Shade(int k) => Color.FromArgb(k * 4, 255 - k * 4, 128);

        /// <summary>
        /// Returns the encoded bytes of a PNG filled with the single colour Shade(k).
        /// </summary>
        static byte[] Png(int k, Size size) {
            using (Bitmap bm = new Bitmap(size.Width, size.Height))
            using (MemoryStream stream = new MemoryStream()) {
                using (Graphics gr = Graphics.FromImage(bm)) gr.Clear(Shade(k));
                bm.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The writer is disposed before the path is returned, so the file is complete and closed
        /// when Load opens it.
        /// </summary>
        string Write(string name, Action<BinaryWriter> body) {
            string path = Path.Combine(dir, name);
            using (BinaryWriter w = new BinaryWriter(File.Create(path))) body(w);
            return path;
        }

        /// <summary>
        /// Writes the most significant byte first, e.g. 0x800 in 4 bytes gives 00 00 08 00, whereas
        /// BinaryWriter's own Write(int) is little-endian.
        /// </summary>
        static void WriteBE(BinaryWriter w, int value, int bytes) {
            for (int i = bytes - 1; i >= 0; i--) w.Write((byte)(value >> (i * 8)));
        }

        static void WriteWizCard(BinaryWriter w, int value, Card.CardSuit suit, byte[] png) {
            // Per card: the version constant, two zero ints, value and suit as one byte each, then
            // the PNG length as a little-endian int and the PNG itself.
            w.Write(Card.CARD_VERSION); w.Write(0); w.Write(0);
            w.Write((byte)value); w.Write((byte)suit);
            w.Write(png.Length); w.Write(png);
        }

        // The own format stores each card's value and suit, so the cards are written backwards.
        string WriteWiz(int placeholders) => Write("deck.wiz", w => {
            w.Write(Encoding.ASCII.GetBytes("WizSolitaireDeck"));
            w.Write(0);
            WriteWizCard(w, 0, Card.CardSuit.Unassigned, Png(BACK, SMALL));
            // Card i is stored as value i / 4 + 1 and suit i % 4, e.g. i = 51 gives value 13, suit
            // 3, which the test at the Reko fact reads back as Spades. A loader that used file
            // position instead of the stored pair would give the wrong shades.
            for (int i = Deck.CARDS_NUM - 1; i >= 0; i--) WriteWizCard(w, i / 4 + 1, (Card.CardSuit)(i % 4), Png(4 + i, SMALL));
            // The placeholder count comes before the placeholders, and 0 leaves the deck without
            // placeholder images.
            w.Write(placeholders);
            for (int i = 0; i < placeholders; i++) WriteWizCard(w, 0, Card.CardSuit.Unassigned, Png(PLACEHOLDER, SMALL));
        });

        string WriteBigRkp() => Write("deck.rkp", w => {
            w.Write(Encoding.ASCII.GetBytes("PCRKP"));
            w.Write(new byte[11]);
            // Width and height come from SMALL; the 57 written here equals the images that follow:
            // one back, 52 cards and 4 placeholders.
            w.Write(SMALL.Width); w.Write(SMALL.Height); w.Write(24); w.Write(57);
            w.Write(new byte[1072]);
            // The order back, cards 4 to 55, then placeholders is the order AssertDeck expects,
            // because this layout stores no value or suit.
            foreach (int k in new[] { BACK }.Concat(Enumerable.Range(4, Deck.CARDS_NUM)).Concat(Enumerable.Repeat(PLACEHOLDER, 4))) {
                byte[] png = Png(k, SMALL);
                w.Write(png.Length); w.Write(png);
            }
        });

        // Planar image, each row's bitplanes one after the other; every row holds the same pixels.
        static byte[] Planar(int[] row, int depth, int height) {
            // Bytes per row of one bitplane, rounded up, e.g. 12 pixels need 2 bytes.
            int bw = (row.Length + 7) / 8;
            byte[] data = new byte[bw * depth * height];
            for (int y = 0; y < height; y++)
                for (int i = 0; i < depth; i++)
                    for (int x = 0; x < row.Length; x++)
                        if ((row[x] & (1 << i)) != 0) data[(y * depth + i) * bw + x / 8] |= (byte)(0x80 >> (x % 8));
            return data;
        }

        string WriteReko(Size size, int depth, bool ham, int count, int[] backRow) => Write("deck.reko", w => {
            w.Write(Encoding.ASCII.GetBytes("REKO"));
            WriteBE(w, 0, 4); WriteBE(w, 0, 4);
            WriteBE(w, size.Height, 2); WriteBE(w, size.Width, 2);
            // The 0x800 word is written only when ham is set, otherwise zero.
            WriteBE(w, ham ? 0x800 : 0, 4);
            w.Write((byte)depth); w.Write((byte)count);
            // The palette has 1 << depth entries, or 1 << (depth - 2) with hold-and-modify, so
            // both depth 6 plain and depth 8 hold-and-modify give 64 entries, and entry k is
            // Shade(k).
            for (int k = 0; k < 1 << (ham ? depth - 2 : depth); k++) w.Write(new[] { Shade(k).R, Shade(k).G, Shade(k).B });
            // Two DUMMY images, the back, 52 cards, then count - 55 placeholders, so count 59
            // gives 4 placeholders and 55 gives none.
            int[] images = new[] { DUMMY, DUMMY, BACK }.Concat(Enumerable.Range(4, Deck.CARDS_NUM)).Concat(Enumerable.Repeat(PLACEHOLDER, count - 55)).ToArray();
            // Every image but the back is one value across the whole row, while the back takes
            // backRow so a test can vary pixels along a row.
            foreach (int k in images) w.Write(Planar(k == BACK ? backRow : Enumerable.Repeat(k, size.Width).ToArray(), depth, size.Height));
        });

        /// <summary>
        /// Paints the card at the origin onto a new bitmap just big enough to hold (x, y), and
        /// returns that pixel.
        /// </summary>
        static Color Pixel(Card card, int x = 0, int y = 0) {
            using (Bitmap bm = new Bitmap(x + 2, y + 2)) {
                using (Graphics gr = Graphics.FromImage(bm)) card.PaintTo(gr, Point.Empty);
                return bm.GetPixel(x, y);
            }
        }

        static Deck Load(string path) {
            Deck deck = new Deck();
            Assert.True(deck.Load(path));
            return deck;
        }

        /// <summary>
        /// The red or black check treats suits 0 and 3 as black and 1 and 2 as red.
        /// </summary>
        static void AssertDeck(Deck deck, Size size, bool placeholders) {
            Assert.Equal(size, deck.CardSize);
            Assert.Equal(Shade(BACK), Pixel(deck.Back));
            for (int i = 0; i < Deck.CARDS_NUM; i++) {
                Card card = deck.GetCardByValue(i / 4 + 1, (Card.CardSuit)(i % 4));
                Assert.Equal(Shade(4 + i), Pixel(card));
                Assert.Equal(i % 4 == 0 || i % 4 == 3 ? Card.CardColor.Black : Card.CardColor.Red, card.Color);
            }
            // value * 8 + suit is unique while suits stay below 8, e.g. value 13 of suit 3 gives
            // 107, so 52 distinct keys mean no card is duplicated.
            Assert.Equal(52, deck.Cards.Select(c => c.Value * 8 + (int)c.Suit).Distinct().Count());
            for (int i = 0; i < Deck.PLACEHOLDERS_NUM; i++) {
                Assert.Equal(placeholders, deck.GetPlaceholder(i).HasImage);
                if (placeholders) Assert.Equal(Shade(PLACEHOLDER), Pixel(deck.GetPlaceholder(i)));
            }
            // The index just past each range must give null rather than throw.
            Assert.Null(deck.GetPlaceholder(Deck.PLACEHOLDERS_NUM));
            Assert.Null(deck.GetCard(Deck.CARDS_NUM));
        }

        [Fact]
        public void OwnFormatKeepsTheStoredValuesAndSuits() {
            // The images are 4x6, yet the test expects the card size to be CARD_WIDTH by
            // CARD_HEIGHT for this format, with and without placeholders.
            using (Deck deck = Load(WriteWiz(4))) AssertDeck(deck, new Size(Card.CARD_WIDTH, Card.CARD_HEIGHT), true);
            using (Deck deck = Load(WriteWiz(0))) AssertDeck(deck, new Size(Card.CARD_WIDTH, Card.CARD_HEIGHT), false);
        }

        [Fact]
        public void BigRkpGivesSizeBackCardsAndPlaceholders() {
            using (Deck deck = Load(WriteBigRkp())) AssertDeck(deck, SMALL, true);
        }

        [Fact]
        public void PlainRekoDecodesBitplanesThroughThePalette() {
            Size size = new Size(12, 3);
            // Twelve pixels make 2 bytes per plane row, and 59 images give 4 placeholders.
            using (Deck deck = Load(WriteReko(size, 6, false, 59, Enumerable.Repeat(BACK, 12).ToArray()))) {
                AssertDeck(deck, size, true);
                // Samples the far corner (11, 2), which lies in the second byte of each plane row
                // and in the last row.
                Assert.Equal(Shade(4 + 51), Pixel(deck.GetCardByValue(13, Card.CardSuit.Spades), 11, 2));
            }
        }

        [Fact]
        public void HoldAndModifyRekoChangesOneColourPerPixel() {
            // Palette colour 1, then set red to 0xFC, green to 0 and blue to 0xFC, each kept from the pixel before.
            int[] back = { BACK, 0xBF, 0xC0, 0x7F, BACK, 0x80, 0x80, 0x80 };
            using (Deck deck = Load(WriteReko(new Size(8, 2), 8, true, 55, back))) {
                AssertDeck(deck, new Size(8, 2), false);
                Color start = Shade(BACK);
                // Pixel 1's 0xBF has top bits 10 and low bits 63, and 63 shifted left by two is
                // 0xFC, which becomes the red value.
                Assert.Equal(Color.FromArgb(0xFC, start.G, start.B), Pixel(deck.Back, 1, 1));
                Assert.Equal(Color.FromArgb(0xFC, 0, start.B), Pixel(deck.Back, 2, 1));
                Assert.Equal(Color.FromArgb(0xFC, 0, 0xFC), Pixel(deck.Back, 3, 1));
                // Pixel 4 goes back to palette colour 1, so pixel 5's 0x80 clears only red; rows
                // repeat, so row 1 matches row 0.
                Assert.Equal(Color.FromArgb(0, start.G, start.B), Pixel(deck.Back, 5, 1));
            }
        }

        [Fact]
        public void NoDeckAndBrokenDeckGiveFalse() {
            string text = Path.Combine(dir, "notes.txt");
            File.WriteAllText(text, "These are no cards.\n");
            string whole = WriteWiz(4);
            byte[] bytes = File.ReadAllBytes(whole);
            string cut = Path.Combine(dir, "cut.wiz");
            // Only the first half of a valid file is kept, so reading runs out of data part-way
            // through.
            File.WriteAllBytes(cut, bytes.Take(bytes.Length / 2).ToArray());
            using (Deck deck = new Deck()) {
                // One Deck instance is used for both files, and each Load must report false.
                Assert.False(deck.Load(text));
                Assert.False(deck.Load(cut));
            }
        }

        [Fact]
        public void PickDealsEveryCardOnceThenReshuffles() {
            using (Deck deck = Load(WriteWiz(0))) {
                deck.Shuffle();
                // Deals all 52 cards and expects no card twice.
                Card[] dealt = Enumerable.Range(0, Deck.CARDS_NUM).Select(_ => deck.Pick()).ToArray();
                Assert.Equal(Deck.CARDS_NUM, dealt.Distinct().Count());
                Assert.All(deck.Cards, c => Assert.True(c.Used));
                // The 53rd Pick after every card is Used is expected to start over, leaving one
                // card Used.
                deck.Pick();
                Assert.Equal(1, deck.Cards.Count(c => c.Used));
            }
        }

        [Fact]
        public void ResizeScalesAndLoadImageReplacesTheDrawnImage() {
            using (Deck deck = Load(WriteBigRkp())) {
                // Card 0 is value 1 of suit 0, whose image in this file is Shade(4).
                Card card = deck.GetCard(0);
                using (Bitmap bm = new Bitmap(10, 14)) {
                    using (Graphics gr = Graphics.FromImage(bm)) card.PaintTo(gr, new Point(1, 1));
                    // Drawn at (1, 1), the 4x6 card covers only up to (4, 6), so (6, 8) stays
                    // transparent.
                    Assert.Equal(0, bm.GetPixel(6, 8).A);
                    deck.Resize(new Size(8, 12));
                    using (Graphics gr = Graphics.FromImage(bm)) card.PaintTo(gr, new Point(1, 1));
                    // After Resize to 8x12 the card covers (1, 1) to (8, 12), so (6, 8) is now
                    // painted and (9, 13) is still outside.
                    Assert.Equal(Shade(4).ToArgb(), bm.GetPixel(6, 8).ToArgb());
                    Assert.Equal(0, bm.GetPixel(9, 13).A);
                }
                Assert.Equal(new Size(8, 12), deck.CardSize);

                string file = Path.Combine(dir, "card.png");
                File.WriteAllBytes(file, Png(DUMMY, SMALL));
                Assert.True(card.LoadImage(file));
                // The 4x6 DUMMY image replaces the card's image, and (3, 5) lies within it.
                Assert.Equal(Shade(DUMMY), Pixel(card, 3, 5));
                Assert.False(card.LoadImage(Path.Combine(dir, "missing.png")));
                // The test expects a failed LoadImage to leave the card with no image.
                Assert.False(card.HasImage);
            }
        }
    }
}
