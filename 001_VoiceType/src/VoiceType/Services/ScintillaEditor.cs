/*
 * Reads and edits a Scintilla control through a send delegate, which returns null when the window
 * does not answer, to find a keyboard-layout correction at the selection or the caret.
 * ReadSelection gates everything on a writable UTF-8 document with one stream selection.
 * FindCorrection then reads bytes via ReadText and maps the correction back to byte positions for
 * a later Select. isCurrent is polled during reads, so work stops once it reports false.
 */
using System.Text;

namespace VoiceType.Services;

/// <summary>Scintilla has length/range APIs, so the correction cannot mistake UI/log chrome for the editor.</summary>
internal sealed class ScintillaEditor(Func<uint, long, long, long?> send)
{
    /// <summary>
    /// Throws on invalid bytes, so a range cut inside a multi-byte character makes ReadText return
    /// null instead of replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    internal const uint GetLength=2006, GetCharAt=2007, GetCurrentPosition=2008, GetAnchor=2009;
    internal const uint GetCodePage=2137, GetLineEndPosition=2136, GetReadOnly=2140, SetSelection=2160, LineFromPosition=2166, PositionFromLine=2167;
    internal const uint GetSelectionMode=2423, GetSelections=2570;
    private const long Utf8CodePage=65001;
    private const int MaxSelectionBytes=8192, MaxPrefixBytes=4096;

    /// <summary>
    /// Anchor, Caret and the Edit's Start and End are byte offsets into the UTF-8 document.
    /// </summary>
    internal readonly record struct Selection(long Anchor,long Caret,long DocumentLength);
    internal readonly record struct Edit(Selection Selection,long Start,long End,string Original,TypingLayoutCorrection Correction);

    internal Edit? FindCorrection(Func<bool> isCurrent,Func<string,TypingLayout,bool> isKnownWord)
    {
        if(!isCurrent() || ReadSelection() is not { } selection)return null;
        long start=Math.Min(selection.Anchor,selection.Caret),end=Math.Max(selection.Anchor,selection.Caret);
        if(start!=end){
            if(end-start>MaxSelectionBytes||ReadText(start,end,isCurrent) is not {} selected)return null;
            int low=0,high=selected.Length;
            while(low<high&&(selected[low]=='\t'||selected[low]=='\n'||selected[low]=='\r'))low++;
            while(high>low&&(selected[high-1]=='\t'||selected[high-1]=='\n'||selected[high-1]=='\r'))high--;
            // Tab, CR and LF are one byte each in UTF-8, so the trimmed character counts equal
            // byte counts when adjusting the offsets.
            start+=low;end-=selected.Length-high;selected=selected[low..high];
            return KeyboardLayoutCorrection.ConvertSelection(selected,isKnownWord) is {} selectedCorrection
                ?new(selection,start,end,selected,selectedCorrection):null;
        }
        long caret=selection.Caret;
        if(Get(LineFromPosition,caret) is not {} line)return null;
        if(Get(PositionFromLine,line) is not {} docStart||docStart<0||docStart>caret
            ||Get(GetLineEndPosition,line) is not {} lineEnd||lineEnd<caret||lineEnd>selection.DocumentLength)return null;
        // Reads at most 4096 bytes on each side of the caret, limited to the current line.
        start=Math.Max(docStart,caret-MaxPrefixBytes);end=Math.Min(lineEnd,caret+MaxPrefixBytes);
        // When the window was cut short, start moves forward past the first tab or space, so
        // reading never begins inside a partial word or multi-byte character; if no tab or space
        // comes before the caret, start ends at the caret.
        if(start>docStart)while(start<caret){
            if(!isCurrent()||Get(GetCharAt,start++)is not {}value)return null;
            if(value is 9 or 32)break;
        }
        // Likewise moves the right end back to just after a tab or space, or to the caret.
        if(end<lineEnd)while(end>caret){
            if(!isCurrent()||Get(GetCharAt,end-1)is not {}value)return null;
            if(value is 9 or 32)break;
            end--;
        }
        if(ReadText(start,caret,isCurrent) is not {} leftText||ReadText(caret,end,isCurrent) is not {} rightText)return null;
        string wide=leftText+rightText;
        if(KeyboardLayoutCorrection.FindAtCaret(wide,leftText.Length,isKnownWord) is not {} found)return null;
        string original=wide.Substring(found.Start,found.Length);
        // found.Start is a char index. Each Cyrillic letter is two UTF-8 bytes, so a prefix "пр"
        // moves the edit start by 4.
        int byteStart=Utf8.GetByteCount(wide.AsSpan(0,found.Start));
        long editStart=start+byteStart;
        return new(selection,editStart,editStart+Utf8.GetByteCount(original),original,found);
    }

    internal Selection? ReadSelection()
    {
        // Refuses a non-UTF-8 code page, a read-only document, any selection mode other than 0,
        // more than one selection, and anchors or carets outside the document.
        if(Get(GetCodePage)!=Utf8CodePage||Get(GetReadOnly)!=0||Get(GetSelectionMode)!=0||Get(GetSelections)!=1
            ||Get(GetLength) is not {} length||Get(GetAnchor) is not {} anchor
            ||Get(GetCurrentPosition) is not {} caret||anchor<0||caret<0||anchor>length||caret>length)return null;
        return new(anchor,caret,length);
    }

    internal string? ReadText(long start,long end,Func<bool> isCurrent)
    {
        if(start<0||end<start||end-start>MaxSelectionBytes)return null;
        var bytes=new byte[(int)(end-start)];
        for(int i=0;i<bytes.Length;i++){
            // Polling every 64 bytes lets a read of up to 8192 bytes stop soon after isCurrent
            // turns false.
            if(i%64==0&&!isCurrent())return null;
            // A byte may come back signed, so -48 is stored as 0xD0; any value outside -128..255
            // aborts the read.
            if(Get(GetCharAt,start+i)is not {}value||value is<-128or>255)return null;
            bytes[i]=(byte)value;
        }
        try{return Utf8.GetString(bytes);}catch(DecoderFallbackException){return null;}
    }

    /// <summary>Sets the selection; false when the window did not answer (hung, exited or slow).</summary>
    internal bool Select(long anchor,long caret)=>send(SetSelection,anchor,caret) is not null;

    /// <summary>
    /// These queries always pass 0 as the second message argument.
    /// </summary>
    private long? Get(uint message,long first=0)=>send(message,first,0);
}
