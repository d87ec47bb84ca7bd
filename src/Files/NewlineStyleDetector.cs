namespace TalnoLor.Files;

/// <summary>Detects the line-break convention a text uses.</summary>
internal static class NewlineStyleDetector
{
    /// <summary>The single style found, <see cref="NewlineStyle.Mixed"/> for more than one, <see cref="NewlineStyle.None"/> for none.</summary>
    public static NewlineStyle Detect(string? text)
    {
        if (string.IsNullOrEmpty(text)) return NewlineStyle.None;
        bool crlf = false, lf = false, cr = false;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n') { crlf = true; i++; }
                else cr = true;
            }
            else if (text[i] == '\n')
            {
                lf = true;
            }
        }
        int kinds = (crlf ? 1 : 0) + (lf ? 1 : 0) + (cr ? 1 : 0);
        if (kinds == 0) return NewlineStyle.None;
        if (kinds > 1) return NewlineStyle.Mixed;
        return crlf ? NewlineStyle.CrLf : lf ? NewlineStyle.Lf : NewlineStyle.Cr;
    }
}
