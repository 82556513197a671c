/*
 * Loads the deck named by the first argument, prints its card size, shuffles and deals five cards
 * with their value, suit and colour. It then halves the card size and draws the back and the five
 * cards in one row on a green PNG, written to the second argument. A deck that fails to load
 * returns 1, and wrong usage returns 2.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using org.daldelin.win.WizSolitaire.Utils;

namespace DeckExample {
    // What a solitaire game does with a deck: load it, deal cards, scale and draw them.
    class Program {
        const int DEALT = 5;

        static int Main(string[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("usage: DeckExample.exe <deck file> <output.png>");
                return 2;
            }
            using (Deck deck = new Deck()) {
                if (!deck.Load(args[0])) {
                    Console.Error.WriteLine(args[0] + " is no deck");
                    return 1;
                }
                Console.WriteLine("Card size: " + deck.CardSize.Width + "x" + deck.CardSize.Height);
                deck.Shuffle();
                Card[] hand = new Card[DEALT];
                for (int i = 0; i < DEALT; i++) {
                    hand[i] = deck.Pick();
                    Console.WriteLine("Card " + (i + 1) + ": " + hand[i].Value + " of " + hand[i].Suit + " (" + hand[i].Color + ")");
                }

                // Integer division rounds odd sizes down, so a width of 71 becomes 35.
                Size size = new Size(deck.CardSize.Width / 2, deck.CardSize.Height / 2);
                deck.Resize(size);
                // Each slot is one card plus a 4-pixel gap, and six slots hold the back and five
                // cards, so a 35x47 card gives (35+4)*6+4 = 238 by 47+8 = 55 pixels.
                using (Bitmap picture = new Bitmap((size.Width + 4) * (DEALT + 1) + 4, size.Height + 8))
                using (Graphics gr = Graphics.FromImage(picture)) {
                    gr.Clear(Color.DarkGreen);
                    deck.Back.PaintTo(gr, new Point(4, 4));
                    for (int i = 0; i < DEALT; i++) {
                        // Card i goes in slot i + 1, so with 35-wide cards card 0 lands at x = 4 +
                        // 39 = 43, right after the back in slot 0.
                        hand[i].PaintTo(gr, new Point(4 + (size.Width + 4) * (i + 1), 4));
                    }
                    picture.Save(args[1], ImageFormat.Png);
                }
                Console.WriteLine("Wrote " + args[1]);
            }
            return 0;
        }
    }
}
