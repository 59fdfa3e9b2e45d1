/*
 * Wraps page choices as bindable items: mode options, announcement slides and microphones. Only
 * their flags (IsSelected, IsVisible, IsCurrent) raise PropertyChanged; every other value is set
 * in the constructor or read through the wrapped Announcement without any notification.
 */
using System;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.ViewModels;

// One mode choice on the page.
public sealed class ModeOption : Observable
{
    public ModeOption(string key, string title, string hint)
    {
        Key       = key;
        Title     = title;
        Hint      = hint;
        _isVisible = true;
    }

    public  string Key   {get;}
    public  string Title {get;}
    public  string Hint  {get;} // the micro line that explains the choice

    private bool _isSelected;
    public  bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    // Whether the choice is shown (visible by default).
    private bool _isVisible;
    public  bool IsVisible  { get => _isVisible; set => Set(ref _isVisible, value); }
}

// One announcement as a page slide.
public sealed class AnnouncementSlide : Observable
{
    public AnnouncementSlide(Announcement announcement, Uri? link)
    {
        Announcement = announcement;
        Link         = link;
    }

    public  Announcement Announcement {get;}
    public  string       Id           => Announcement.Id;
    public  Uri?         Link         {get;}
    public  string       Text         => Announcement.Text;
    public  string       Kind         => Announcement.Kind;
    /// <summary>
    /// A null, empty or whitespace LinkText falls back to the default label; past that check it
    /// cannot be null, which the null-forgiving operator relies on.
    /// </summary>
    public  string       LinkText     => string.IsNullOrWhiteSpace(Announcement.LinkText) ? "بیشتر بدانید" : Announcement.LinkText!;
    /// <summary>
    /// Kind is matched exactly and case-sensitively, so any other value, such as "feature" or null,
    /// gets the generic news badge.
    /// </summary>
    public  string       Badge        => Kind switch
    {
        "Feature"  => "امکان تازه",
        "Tutorial" => "آموزش",
        "Warning"  => "مهم",
        _          => "خبر"
    };

    private bool _isCurrent;
    public  bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }
}

// One microphone choice: its device index and name.
public sealed class MicOption : Observable
{
    public MicOption(int index, string name)
    {
        Index = index;
        Name  = name;
    }

    public  int    Index {get;}

    public  string Name  {get;}

    private bool _isSelected;
    public  bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}
