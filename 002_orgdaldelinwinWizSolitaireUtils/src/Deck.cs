/*
 * Loads a deck of 52 cards, a back and four placeholder images from one of four binary deck
 * formats, keeps the images for drawing and deals random cards. Deck.Load opens the file and
 * resets the placeholders. It then finds the format by comparing the leading bytes with each known
 * signature and hands the stream to the matching loader. That loader reads the header, sets
 * CardSize and has each Card decode its own image record. Three of the formats store cards by rank
 * with suits cycling, so GetCardByValue maps each record to a Card, claiming unassigned cards in
 * array order. Resize rescales every image to one shared size, while Shuffle and Pick share the
 * Used flags and the freeCards count so each card is handed out once per round.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace org.daldelin.win.WizSolitaire.Utils {
    /// <summary>
    /// Holds one card's rank, suit and image; the original image is kept so ScaleImage draws each
    /// new size from it rather than from an earlier scaled copy.
    /// </summary>
    public class Card : IDisposable {

        // Card's color
        public enum CardColor {
            Black,
            Red,
        }

        // Card's suit
        public enum CardSuit {
            Clubs,
            Diamonds,
            Hearts,
            Spades,
            /// <summary>
            /// Unassigned is the starting suit of every card, and GetCardByValue treats a card with
            /// it as free to claim.
            /// </summary>
            Unassigned,
        }

        // Card's value
        public int Value { get; private set; }

        // Card's suit
        public CardSuit Suit { get; private set; } = CardSuit.Unassigned;

        // Whether card has been already assigned when picking cards from the deck
        public bool Used { get; set; }

        // Whether the card has a suit or not
        public bool IsAssigned => Suit != CardSuit.Unassigned;

        // Whether card has graphical content or not
        public bool HasImage => image != null;

        public const uint CARD_VERSION = 0;
        /// <summary>
        /// Default card size in pixels, used by the Deck constructor and by the Wiz format, whose
        /// header stores no size.
        /// </summary>
        public const int CARD_WIDTH = 176;
        public const int CARD_HEIGHT = 260;

        /// <summary>
        /// Dispose card's image contents
        /// </summary>
        public void Dispose() {
            DisposeImage();
        }

        /// <summary>
        /// Both images are released and nulled, so HasImage turns false and PaintTo and ScaleImage
        /// no longer see the old bitmaps.
        /// </summary>
        private void DisposeImage() {
            image?.Dispose();
            scaledImage?.Dispose();
            image = null;
            scaledImage = null;
        }

        private Image image;

        /// <summary>
        /// Copy of image at the size last given to ScaleImage; null until then and after each new
        /// load, so PaintTo falls back to the original.
        /// </summary>
        private Image scaledImage;


        /// <summary>
        /// Load a card image from file
        /// </summary>
        /// <param name="file">File to be loaded</param>
        /// <returns>True if the card has been loaded successfully, false otherwise</returns>
        public bool LoadImage(string file) {
            bool ret = false;
            try {
                // The old images go first, so a failed load leaves the card with no image and the
                // method returns false.
                DisposeImage();
                image = Image.FromFile(file);
                ret = true;
            }
            catch {
            }
            return ret;
        }

        /// <summary>
        /// Draw the card
        /// </summary>
        /// <param name="gr">Graphics context</param>
        /// <param name="position">Where the card will be drawn</param>
        public void PaintTo(Graphics gr, Point position){
            // Uses the scaled copy when there is one, otherwise the original at its own size.
            gr.DrawImageUnscaled(scaledImage ?? image, position);
        }

        /// <summary>
        /// Scales the card
        /// </summary>
        /// <param name="size">New card size</param>
        public void ScaleImage(Size size) {
            if (image != null) {
                // Each call replaces the previous scaled copy and draws again from the original,
                // so repeated resizes don't compound scaling loss.
                scaledImage?.Dispose();
                scaledImage = new Bitmap(size.Width, size.Height);
                using (Graphics gr = Graphics.FromImage(scaledImage)) {
                    GraphicsUnit unit = GraphicsUnit.Pixel;
                    gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                    // GetBounds in pixels covers the whole new bitmap, so the original is
                    // stretched to fill it exactly.
                    gr.DrawImage(image, scaledImage.GetBounds(ref unit));
                }
            }
        }

        /// <summary>
        /// Reads one Wiz card record: a version, flags and a note that are skipped, one byte each
        /// for value and suit, then a length-prefixed encoded image. The suit byte is cast straight
        /// to CardSuit, so 0 to 3 give Clubs to Spades and 4 gives Unassigned.
        /// </summary>
        internal void Load(BinaryReader reader) {
            reader.ReadUInt32();    // Version
            reader.ReadInt32();     // Flags
            reader.ReadInt32();    // Note
            Value = reader.ReadByte();
            Suit = (CardSuit)reader.ReadByte();
            int size = reader.ReadInt32();
            // A zero length means the record carries no image, and the card keeps whatever image
            // it already had.
            if (size > 0) {
                DisposeImage();
                // The stream stays open: the image reads from it as long as it lives
                MemoryStream stream = new MemoryStream(reader.ReadBytes(size));
                try {
                    // A decoding failure is swallowed and leaves the card without an image; the
                    // reader has already moved past the bytes, so the next record still lines up.
                    image = Image.FromStream(stream);
                }
                catch {
                }
            }
        }

        // Sets a card
        public void Set(int value, CardSuit suit) {
            Value = value;
            Suit = suit;
        }

        // Returns the card's color
        public CardColor Color {
            // Clubs and Spades are black; every other value, Unassigned included, counts as red.
            get {
                switch (Suit) {
                    case CardSuit.Clubs:
                    case CardSuit.Spades:
                        return CardColor.Black;
                }
                return CardColor.Red;
            }
        }

        // Loads the card from the 'classic' RKP
        internal void LoadFromRkp(BinaryReader reader, Size cardSize, int depth) {
            Bitmap bm = new Bitmap(cardSize.Width, cardSize.Height);
            PixelFormat format = PixelFormat.Format16bppRgb555;
            // Locking with a 16-bit 555 format makes GDI+ take the written rows as 555 pixels and
            // convert them into the bitmap when UnlockBits runs.
            BitmapData bmData = bm.LockBits(Rectangle.FromLTRB(0, 0, cardSize.Width, cardSize.Height), ImageLockMode.WriteOnly, format);
            IntPtr dest = bmData.Scan0;
            reader.ReadInt16();     // Format version
            reader.ReadInt16();     // Footprint
            // Depth 16 rows are raw 555 pixels of two bytes each; any other depth is read as one
            // palette index byte per pixel.
            if (depth == 16) {
                int lineSize = cardSize.Width * 2;
                for (int y = 0; y < cardSize.Height; y++) {
                    Marshal.Copy(reader.ReadBytes(lineSize), 0, dest, lineSize);
                    // Rows advance by Stride, not lineSize, because locked rows are padded to four
                    // bytes; e.g. width 71 gives 142 data bytes and a stride of 144.
                    dest += bmData.Stride;
                }
            } else {
                // Holds 256 entries of two bytes each, already in 555 form.
                byte[] palette = reader.ReadBytes(512);
                byte[] line = new byte[cardSize.Width * 2];
                for (int y = 0; y < cardSize.Height; y++) {
                    for (int x = 0; x < cardSize.Width; x++){
                        // The index byte times two locates its entry; e.g. index 5 copies
                        // palette[10] and palette[11] into the pixel's two bytes.
                        int index = reader.ReadByte() * 2;
                        int j = x * 2;
                        line[j++] = palette[index++];
                        line[j] = palette[index];
                    }
                    Marshal.Copy(line, 0, dest, line.Length);
                    dest += bmData.Stride;
                }
            }
            bm.UnlockBits(bmData);
            // The new bitmap replaces the card's image only once it is fully built, and any scaled
            // copy is dropped along with the old image.
            DisposeImage();
            image = bm;
        }

        // Loads the card from the 'big' RKP
        internal void LoadFromBigRkp(BinaryReader reader, Size cardSize, int depth) {
            // Each record is a 32-bit length followed by an encoded image that GDI+ decodes.
            int size = reader.ReadInt32();
            // The stream stays open: the image reads from it as long as it lives
            MemoryStream stream = new MemoryStream(reader.ReadBytes(size));
            DisposeImage();
            stream.Position = 0;
            // There is no catch here, so a decoding error reaches Deck.Load, which then returns
            // false.
            image = Image.FromStream(stream);
        }


        // Loads the card from a Reko
        internal void LoadFromReko(BinaryReader reader, Size cardSize, int depth, int modeID, byte[] palette) {
            // Counts the bytes of the whole planar image: bytes per plane row, rounded up to whole
            // bytes, times height times depth; e.g. 88 by 130 at depth 8 gives 11 × 130 × 8 =
            // 11440 bytes.
            int lineSize = ((cardSize.Width + 7) / 8) * cardSize.Height * depth;
            Bitmap bm = new Bitmap(cardSize.Width, cardSize.Height);
            // 24bpp rows store each pixel as blue, green, red, which is why the decoders write the
            // palette's RGB triplets in reverse order.
            BitmapData bmData = bm.LockBits(new Rectangle(Point.Empty, cardSize), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] input = reader.ReadBytes(lineSize);
            // Mode bit 0x800 selects the hold-and-modify decoder; it must agree with the palette
            // size LoadReko chose for the same modeID.
            if ((modeID & 0x800) != 0) {
                DecodeHAMBitmap(bmData, input, cardSize.Width, cardSize.Height, depth, palette);
            } else {
                DecodeBitmap(bmData, input, cardSize.Width, cardSize.Height, depth, palette);
            }
            bm.UnlockBits(bmData);
            DisposeImage();
            image = bm;
        }

        // Unpacks a hold-and-modify image
        private void DecodeHAMBitmap(BitmapData bmData, byte[] data, int width, int height, int depth, byte[] palette) {
            // Each row holds depth consecutive bit planes of bw bytes, and plane i supplies bit i
            // of every pixel's value.
            int bw = (width + 7) / 8;
            int dcount = bw * depth; // depth count
            IntPtr dest = bmData.Scan0;
            byte[] line = new byte[bmData.Stride];
            int offs = 0;
            for (int y = 0; y < height; y++) {
                int o = offs;
                byte bit = 0x80;
                // Every row starts from palette entry 0 as its carried colour, so modify pixels at
                // the left edge change that colour.
                byte currRed = palette[0];
                byte currGreen = palette[1];
                byte currBlue = palette[2];
                int p = 0;
                for (int x = 0; x < width; x++) {
                    byte pixel = 0x00;
                    int o2 = o;
                    for (int i = 0; i < depth; i++) {
                        // Gathers the pixel's bits from the same byte and bit position in each
                        // plane, stepping bw bytes between planes.
                        if ((data[o2] & bit) != 0)
                            pixel |= (byte)(1 << i);
                        o2 += bw;
                    }
                    // The top two bits choose the mode. Mode 0 looks up a palette entry; modes 1,
                    // 2 and 3 replace blue, red or green with the pixel shifted left by two and
                    // keep the other channels from the previous pixel. For depth 6, pixel 0x1A has
                    // top bits 01 and sets blue to 0x68.
                    switch (pixel >> (depth - 2)) {
                        case 0x0:
                            o2 = pixel * 3;
                            line[p++] = palette[o2 + 2]; // blue
                            line[p++] = palette[o2 + 1];
                            line[p++] = palette[o2];
                            break;
                        case 0x1:
                            line[p++] = (byte)(pixel << 2); // blue
                            line[p++] = currGreen;
                            line[p++] = currRed;
                            break;
                        case 0x2:
                            line[p++] = currBlue;
                            line[p++] = currGreen;
                            line[p++] = (byte)(pixel << 2); // red
                            break;
                        case 0x3:
                            line[p++] = currBlue;
                            line[p++] = (byte)(pixel << 2); // green
                            line[p++] = currRed;
                            break;
                    }
                    // The colour just written becomes the carried one; in BGR order red sits at
                    // p-1 and blue at p-3.
                    currRed = line[p - 1];
                    currGreen = line[p - 2];
                    currBlue = line[p - 3];
                    // After bit 1 the mask returns to 0x80 and the byte offset moves on; e.g. x =
                    // 9 reads bit 0x40 of the row's second byte.
                    if (bit == 1) {
                        bit = 0x80;
                        o++;
                    } else {
                        bit >>= 1;
                    }
                }
                // The whole stride-sized buffer is copied, so any padding bytes beyond width × 3
                // stay zero.
                Marshal.Copy(line, 0, dest, line.Length);
                dest += bmData.Stride;
                // The next row starts dcount bytes later, after every plane of this row; e.g.
                // width 10 and depth 4 give bw 2 and 8 bytes per row.
                offs += dcount;
            }
        }

        // Unpacks a bitmap
        private void DecodeBitmap(BitmapData bmData, byte[] data, int width, int height, int depth, byte[] palette) {
            // Same planar layout as the hold-and-modify decoder, but each value is a plain palette
            // index, so the palette must hold 1 << depth RGB triplets.
            int bw = (width + 7) / 8;
            int dcount = bw * depth; // depth count
            int offs = 0;
            IntPtr dest = bmData.Scan0;
            byte[] line = new byte[bmData.Stride];
            for (int y = 0; y < height; y++) {
                int o = offs;
                int j = 0;
                byte bit = 0x80;
                for (int x = 0; x < width; x++) {
                    byte pixel = 0x00;
                    int o2 = o;
                    for (int i = 0; i < depth; i++) {
                        if ((data[o2] & bit) != 0)
                            pixel |= (byte)(1 << i);
                        o2 += bw;
                    }
                    // E.g. index 3 reads palette[9] to palette[11] as red, green, blue and stores
                    // them blue first.
                    o2 = pixel * 3;
                    line[j++] = palette[o2 + 2]; // blue
                    line[j++] = palette[o2 + 1];
                    line[j++] = palette[o2];
                    if (bit == 1) {
                        bit = 0x80;
                        o++;
                    } else {
                        bit >>= 1;
                    }
                }
                Marshal.Copy(line, 0, dest, line.Length);
                dest += bmData.Stride;
                offs += dcount;
            }
        }
    }

    /// <summary>
    /// Owns the back, 52 cards and four placeholders. Load keeps the same Card objects for the
    /// cards and back and refills their images, while the placeholders are recreated on each load.
    /// </summary>
    public class Deck : IDisposable {

        public const int CARDS_NUM = 52;
        public const int PLACEHOLDERS_NUM = 4;

        /// <summary>
        /// Cards not yet handed out by Pick since the last Shuffle. It starts at 0, so the first
        /// Pick shuffles, and it must match the number of cards whose Used is false, since Pick's
        /// walk counts those.
        /// </summary>
        private int freeCards;

        // Deck's card size
        public Size CardSize { get; set; }

        // The card back
        public Card Back { get; set; }


        // Collection of cards
        public Card[] Cards { get; private set; } = new Card[CARDS_NUM];


        // Collection of card placeholders
        public Card[] Placeholders { get; private set; } = new Card[PLACEHOLDERS_NUM];


        /// <summary>
        /// Every slot gets an empty, unassigned card, so the loaders and GetCardByValue never meet
        /// null entries.
        /// </summary>
        public Deck() {
            CardSize = new Size(Card.CARD_WIDTH, Card.CARD_HEIGHT);
            Back = new Card();
            for (int i = 0; i < CARDS_NUM; i++) {
                Cards[i] = new Card();
            }
            for (int i = 0; i < PLACEHOLDERS_NUM; i++) {
                Placeholders[i] = new Card();
            }
            
        }

        public void Dispose() {

            Back.Dispose();
            Array.ForEach(Cards, c => c.Dispose());
            Array.ForEach(Placeholders, c => c.Dispose());

        }

        /// <summary>
        /// Returns false for an unknown signature and for any exception while reading; after an
        /// exception, cards read before it keep their new images.
        /// </summary>
        public bool Load(string file){
            bool ret = false;
            try {
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read)) {

                    // Initialize placeholders
                    for(int i = 0; i < PLACEHOLDERS_NUM; i++) {
                        // Placeholders are replaced first, so files without them leave four blank
                        // cards rather than the previous deck's images.
                        Placeholders[i].Dispose();
                        Placeholders[i] = new Card();
                    }

                    // Acquire file type and parse the contents
                    if (IsWiz(stream)) {
                        ret = LoadWizDeck(stream);
                    } else if (IsRkp(stream)) {
                        ret = LoadRkp(stream);
                    } else if (IsBigRkp(stream)) {
                        ret = LoadBigRkp(stream);
                    } else if (IsReko(stream)) {
                        ret = LoadReko(stream);
                    }
                }
            }
            catch {
            }
            return ret;
        }

        private bool LoadWizDeck(FileStream stream) {
            using (BinaryReader reader = new BinaryReader(stream)) {
                // Wiz records carry their own value and suit, so cards are read in array order
                // without GetCardByValue.
                reader.ReadInt32();  // Deck offset
                Back.Load(reader);
                CardSize = new Size(Card.CARD_WIDTH, Card.CARD_HEIGHT);
                foreach (Card card in Cards) {
                    card.Load(reader);
                }
                // The placeholder count comes from the file; more than four makes the indexing
                // throw, which Load reports as false.
                int plc = reader.ReadInt32();
                for (int i = 0; i < plc; i++) {
                    Placeholders[i].Load(reader);
                }
            }
            return true;
        }

        public void Resize(Size size) {
            // Skipping an unchanged size means a freshly loaded deck, whose CardSize is already
            // the file's size, is drawn from its original images.
            if (size != CardSize) {
                CardSize = size;
                Back.ScaleImage(size);
                Array.ForEach(Cards, c => c.ScaleImage(size));
                Array.ForEach(Placeholders, p => p.ScaleImage(size));
            }
        }

        /// <summary>
        /// Obtain the requested card, to be used when you know what you want
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Card GetCard(int index) {
            Card ret = null;
            // Indexes of 52 and above give null.
            if (index < Deck.CARDS_NUM) {
                ret = Cards[index];
            }
            return ret;
        }

        /// <summary>
        /// Obtain the requested placeholder, to be used when you know what you want
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Card GetPlaceholder(int index) {
            Card ret = null;
            if (index < Deck.PLACEHOLDERS_NUM) {
                ret = Placeholders[index];
            }
            return ret;
        }

        /// <summary>
        /// Shuffle the deck by setting all cards as not used
        /// </summary>
        public void Shuffle() {
            Array.ForEach(Cards, c => c.Used = false);
            freeCards = CARDS_NUM;
        }

        /// <summary>
        /// Pick a card from the deck
        /// </summary>
        /// <returns></returns>
        public Card Pick() {
            int index = 0;
            if (freeCards <= 0) {
                Shuffle();
            }
            // Next(n) gives 0 to n-1, a position among the unused cards; the count drops now
            // because one card is taken.
            int next = random.Next(freeCards--);
            // Walks to the next-th unused card. E.g. with unused cards at indexes 1, 4 and 5 and
            // next 1, index stops at 1, steps to 2, skips 2 and 3, and stops at 4.
            while (next >= 0) {
                while (Cards[index].Used) {
                    index++;
                }
                if (next-- > 0) {
                    index++;
                }
            }
            Cards[index].Used = true;
            return Cards[index];
        }

        private readonly Random random = new Random();
        /// <summary>
        /// Compared with the first 16 bytes of the file.
        /// </summary>
        private static readonly byte[] signature = System.Text.Encoding.ASCII.GetBytes("WizSolitaireDeck");

        private bool IsWiz(FileStream stream) {
            byte[] sign = new byte[signature.Length];
            stream.Seek(0, SeekOrigin.Begin);
            // A file shorter than the signature leaves zeros in the buffer, so the comparison
            // fails instead of throwing.
            stream.Read(sign, 0, sign.Length);
            return signature.SequenceEqual(sign);
        }

        private bool IsRkp(FileStream stream) {
            byte[] signature = System.Text.Encoding.ASCII.GetBytes("PCREKO");
            byte[] sign = new byte[signature.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(sign, 0, sign.Length);
            return signature.SequenceEqual(sign);
        }

        private bool IsBigRkp(FileStream stream) {
            byte[] signature = System.Text.Encoding.ASCII.GetBytes("PCRKP");
            byte[] sign = new byte[signature.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(sign, 0, sign.Length);
            return signature.SequenceEqual(sign);
        }

        private bool IsReko(FileStream stream) {
            byte[] signature = System.Text.Encoding.ASCII.GetBytes("REKO");
            byte[] sign = new byte[signature.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(sign, 0, sign.Length);
            return signature.SequenceEqual(sign);
        }

        /// <summary>
        /// After the signature comes a little-endian header, then the back, 52 cards and optional
        /// placeholders, each decoded by LoadFromRkp.
        /// </summary>
        private bool LoadRkp(FileStream stream) {
            using (BinaryReader reader = new BinaryReader(stream)) {
                Card.CardSuit[] suits = new Card.CardSuit[] { Card.CardSuit.Clubs, Card.CardSuit.Diamonds, Card.CardSuit.Hearts, Card.CardSuit.Spades };
                int value = 1;
                int suitIndex = 0;
                reader.ReadInt16(); // Format version
                reader.ReadInt32(); // Name size
                reader.ReadInt32(); // Comment size
                // The file's width and height apply to every image that follows.
                CardSize = new Size(reader.ReadInt16(), reader.ReadInt16());
                int depth, count;
                depth = reader.ReadByte();  // Depth: 8 or 16
                count = reader.ReadByte();  // Number of images
                Back.LoadFromRkp(reader, CardSize, depth);
                for (int idx = 0; idx < CARDS_NUM; idx++) {
                    // Images come in rank order with suits cycling Clubs, Diamonds, Hearts,
                    // Spades; on a fresh deck image 5 is the 2 of Diamonds and lands in Cards[5].
                    GetCardByValue(value, suits[suitIndex++]).LoadFromRkp(reader, CardSize, depth);
                    if (suitIndex > 3) {
                        suitIndex = 0;
                        value++;
                    }
                }
                // Placeholders are read only when the header count exceeds CARDS_NUM.
                if (count > CARDS_NUM) {
                    for (int idx = 0; idx < PLACEHOLDERS_NUM; idx++) {
                        Placeholders[idx].LoadFromRkp(reader, CardSize, depth);
                    }
                }
            }
            return true;
        }

        private bool LoadBigRkp(FileStream stream) {
            using (BinaryReader reader = new BinaryReader(stream)) {
                Card.CardSuit[] suits = new Card.CardSuit[] { Card.CardSuit.Clubs, Card.CardSuit.Diamonds, Card.CardSuit.Hearts, Card.CardSuit.Spades };
                int value = 1;
                int suitIndex = 0;
                reader.ReadBytes(11); // Version, flags, encoding
                CardSize = new Size(reader.ReadInt32(), reader.ReadInt32());
                int depth, count;
                depth = reader.ReadInt32();
                count = reader.ReadInt32();
                reader.ReadBytes(1072); // Colors, reserved stuff
                Back.LoadFromBigRkp(reader, CardSize, depth);
                for (int idx = 0; idx < CARDS_NUM; idx++) {
                    GetCardByValue(value, suits[suitIndex++]).LoadFromBigRkp(reader, CardSize, depth);
                    if (suitIndex > 3) {
                        suitIndex = 0;
                        value++;
                    }
                }
                // 53 is the back plus 52 cards; placeholders are read only when more images are
                // declared.
                if (count > 53) {
                    for (int idx = 0; idx < PLACEHOLDERS_NUM; idx++) {
                        Placeholders[idx].LoadFromBigRkp(reader, CardSize, depth);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The Reko header is big-endian and is read through the Utils helpers.
        /// </summary>
        private bool LoadReko(FileStream stream) {
            using (BinaryReader reader = new BinaryReader(stream)) {
                Card.CardSuit[] suits = new Card.CardSuit[] { Card.CardSuit.Clubs, Card.CardSuit.Diamonds, Card.CardSuit.Hearts, Card.CardSuit.Spades };
                Card dummy = new Card();
                int depth, count, modeID;
                int width, height;
                int value = 1;
                int suitIndex = 0;
                Utils.ReadIntBE(reader); // Signature + format version
                Utils.ReadIntBE(reader); // Name size
                height = Utils.ReadShortBE(reader);
                width = Utils.ReadShortBE(reader);
                modeID = Utils.ReadIntBE(reader);
                depth = reader.ReadByte();
                count = reader.ReadByte();
                CardSize = new Size(width, height);
                int paletteSize;
                // 2048 is the 0x800 bit LoadFromReko tests. A HAM palette covers only the values
                // below the two mode bits: depth 6 gives 16 entries, or 48 bytes, while plain
                // depth 5 gives 32 entries, or 96 bytes.
                if((modeID & 2048) != 0) {
                    paletteSize = 3 * (1 << (depth - 2));
                } else {
                    paletteSize = 3 * (1 << depth);
                }
                byte[] palette = reader.ReadBytes(paletteSize);
                // Two images come before the back; they are decoded into a throwaway card only to
                // move the reader past them, then disposed.
                dummy.LoadFromReko(reader, CardSize, depth, modeID, palette);
                dummy.LoadFromReko(reader, CardSize, depth, modeID, palette);
                dummy.Dispose();
                Back.LoadFromReko(reader, CardSize, depth, modeID, palette);
                for (int idx = 0; idx < CARDS_NUM; idx++) {
                    GetCardByValue(value, suits[suitIndex++]).LoadFromReko(reader, CardSize, depth, modeID, palette);
                    if (suitIndex > 3) {
                        suitIndex = 0;
                        value++;
                    }
                }
                // 55 counts the two skipped images, the back and 52 cards.
                if (count > 55) {
                    for (int idx = 0; idx < PLACEHOLDERS_NUM; idx++) {
                        Placeholders[idx].LoadFromReko(reader, CardSize, depth, modeID, palette);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Retrieve a card with the given value and suit. A new card will be taken from the deck if available, 
        /// otherwise the first unassigned
        /// </summary>
        /// <param name="value">Requested card's value</param>
        /// <param name="suit">Requested card's suit</param>
        /// <returns>A card</returns>
        public Card GetCardByValue(int value, Card.CardSuit suit) {
            // An exact match is looked for first, so repeated loads reuse the same Card objects
            // for the same rank and suit.
            Card ret = null;
            for (int i = 0; ret == null && i < CARDS_NUM; i++) {
                Card card = Cards[i];
                if (card.IsAssigned && card.Suit == suit && card.Value == value) {
                    ret = card;
                }
            }
            // Otherwise the first unassigned card is claimed and stamped; when all 52 hold other
            // pairs, the result is null.
            if (ret == null) {
                for (int i = 0; ret == null && i < CARDS_NUM; i++) {
                    Card card = Cards[i];
                    if (!card.IsAssigned) {
                        ret = card;
                        ret.Set(value, suit);
                    }
                }
            }
            return ret;
        }
    }
}
