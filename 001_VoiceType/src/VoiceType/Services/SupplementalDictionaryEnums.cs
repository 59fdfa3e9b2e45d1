/*
 * Enumerations for supplemental dictionary load outcomes and dictionary kinds.
 */
using System.Text.Json;
using Microsoft.Win32;
using VoiceType.Models;

namespace VoiceType.Services;

public enum SupplementalDictionaryError { None, Missing, Invalid, Unreadable }
public enum SupplementalDictionaryKind { Slang, Profanity }
