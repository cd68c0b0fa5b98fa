/*
 * Validates and serialises a player's appearance as five bytes, sets the size limits and piece
 * length for tattoo uploads, and normalises display names. CharacterLook.Read returns None for any
 * malformed look, and None's Valid is false because it is the default struct. Write emits the five
 * bytes in the order Read expects.
 */
using System.Text;
using LiteNetLib.Utils;

namespace DorviTec.Net;

/// <summary>Player appearance as five wire bytes.</summary>
public readonly struct CharacterLook
{
	/// <summary>255 means pick automatically.</summary>
	public const byte Auto = 255;

	/// <summary>Each index may be Auto; female looks never have a beard.</summary>
	public readonly bool Valid, Female;
	public readonly byte Head, Hair, Beard, Dye;
	public static readonly CharacterLook None;
	public const int WireBytes = 5, MaleHeads = 13, FemaleHeads = 13, MaleHair = 4, FemaleHair = 7;
	public const int MaxBeards = 3, MaxDyes = 5;

	public CharacterLook(bool female, byte head, byte hair, byte beard, byte dye)
	{ Valid = true; Female = female; Head = head; Hair = hair; Beard = beard; Dye = dye; }

	private static bool Index(byte v, int count) => v == Auto || v < count;
	public static bool Ok(bool female, byte head, byte hair, byte beard, byte dye)
		=> Index(head, female ? FemaleHeads : MaleHeads) && Index(hair, female ? FemaleHair : MaleHair)
		&& (female ? beard == Auto : Index(beard, MaxBeards)) && Index(dye, MaxDyes);
	public static CharacterLook Read(ReadOnlySpan<byte> b)
	{
		// A first byte other than 0 or 1 is not a sex flag, so the whole look is refused rather
		// than partly read.
		if (b.Length != WireBytes || b[0] > 1) return None;
		bool f = b[0] == 1;
		if (!Ok(f, b[1], b[2], b[3], b[4])) return None;
		return new(f, b[1], b[2], b[3], b[4]);
	}
	/// <summary>
	/// Always consumes exactly five bytes from the reader, even when the look proves invalid, so
	/// the fields after it stay aligned.
	/// </summary>
	public static CharacterLook Read(NetDataReader r)
	{
		Span<byte> b = stackalloc byte[WireBytes];
		for (int i = 0; i < WireBytes; i++) b[i] = r.GetByte();
		return Read(b);
	}
	public void Write(NetDataWriter w)
	{ w.Put((byte)(Female ? 1 : 0)); w.Put(Head); w.Put(Hair); w.Put(Beard); w.Put(Dye); }
}

/// <summary>Tattoo uploads travel in pieces.</summary>
public static class TattooWire
{
	public const int HeadMax = 4194304, BodyMax = 8388608;
	/// <summary>
	/// Part 0 gets the head limit and any other part byte gets the body limit; at Piece size a full
	/// head upload is 256 pieces.
	/// </summary>
	public static int Max(byte part) => part == 0 ? HeadMax : BodyMax;
	public const int Piece = 16384;
}

/// <summary>Display names have one rule on every path - join, rename and the server list.</summary>
public static class NameRules
{
	public const int MaxLength = 24;
	public static string Clean(string name)
	{
		string text = TextGuard.Clean(name);
		var kept = new StringBuilder(text.Length);
		foreach (char c in text)
			if (char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '\'' or '(' or ')' or '!' or '?') kept.Append(c);
		text = kept.ToString().Trim();
		// Cutting happens after trimming, and TrimEnd runs again so a cut after a space leaves no
		// trailing whitespace; a name of only '<>' keeps nothing and becomes Survivor.
		if (text.Length > MaxLength) text = text[..MaxLength].TrimEnd();
		return text.Length == 0 ? "Survivor" : text;
	}
}
