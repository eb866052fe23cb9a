/*
 * Compares an object held in the library with its counterpart read from the device, one named
 * setting at a time. Each subclass yields a SettingDifference per setting holding both values, and
 * the base class keeps only the ones whose values differ, giving nothing at all when there is no
 * library object. PatchCorrelation also pairs each device phrase with the library phrase at the
 * same index, and a patch counts as changed when any of its own settings or any paired phrase
 * differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable 618

namespace Valvavel.Device.JamMan
{
  /// <summary>
  /// One compared setting; DisplayFormatter, when set, turns either boxed value into text and must
  /// accept the setting's own type, since each formatter casts its input.
  /// </summary>
  public class SettingDifference
  {
    public string SettingName { get; set; }
    public object LibraryValue { get; set; }
    public object DeviceValue { get; set; }
    public Func<object,string> DisplayFormatter { get; set; }
  }

  /// <summary>
  /// TDevice derives from TLib, so the device object can also be handled as a library object.
  /// </summary>
  public abstract class Correlation<TLib,TDevice>
    where TLib : class
    where TDevice : TLib
  {
    private TLib _libObject;
    private TDevice _deviceObject;
    
    /// <summary>
    /// A null library object is allowed and means there is nothing to compare against; a null
    /// device object throws.
    /// </summary>
    public Correlation ( TLib libObject, TDevice deviceObject)
    {
      // LibraryObject may be null
      if (deviceObject == null)
        throw new ArgumentNullException ();
      _libObject = libObject;
      _deviceObject = deviceObject;
    }

    public TLib LibraryObject { get { return _libObject; } }
    public TDevice DeviceObject {
      get { return _deviceObject; }
      set { _deviceObject = value; }
    }
    public virtual bool HasSettingsDifferences { get { return SettingsDifferences.Any (); } }
    protected abstract IEnumerable<SettingDifference> SettingsComparisons { get; }
    public IEnumerable<SettingDifference> SettingsDifferences {
      get {
        // Without this check SettingsComparisons would dereference the null library object. The
        // comparison uses object.Equals on boxed values, so two equal numbers, or two nulls, count
        // as the same and are dropped.
        if (LibraryObject == null)
          return Enumerable.Empty<SettingDifference> ();
        else
          return SettingsComparisons.Where (d => ! Equals (d.DeviceValue, d.LibraryValue));
      }
    }
  }

  public class PatchCorrelation : Correlation<Patch,JamManPatch>
  {
    public PatchCorrelation ( Patch libObject, JamManPatch deviceObject) : base (libObject, deviceObject) {}

    protected override IEnumerable<SettingDifference> SettingsComparisons {
      get {
        yield return new SettingDifference { SettingName="Name", DeviceValue = DeviceObject.Name, LibraryValue = LibraryObject.Name };
        yield return new SettingDifference { SettingName = "Description", DeviceValue = DeviceObject.Description, LibraryValue = LibraryObject.Description };
        yield return new SettingDifference { SettingName = "Genre", DeviceValue = DeviceObject.Genre, LibraryValue = LibraryObject.Genre,
                                             DisplayFormatter = value => GenreNames.GetFriendlyName ((Genre) value) };
        yield return new SettingDifference { SettingName = "Tags", DeviceValue = DeviceObject.TagsAsString, LibraryValue = LibraryObject.TagsAsString };
        yield return new SettingDifference { SettingName = "Rating", DeviceValue = DeviceObject.Rating, LibraryValue = LibraryObject.Rating,
                                             DisplayFormatter = value => ((double) value).ToString ("F1") };  // 1 decimal place
        yield return new SettingDifference { SettingName = "StopMode", DeviceValue = DeviceObject.StopMode, LibraryValue = LibraryObject.StopMode,
                                             DisplayFormatter = value => StopModeNames.GetFriendlyName ((StopMode)value) };
        yield return new SettingDifference { SettingName = "RhythmType", DeviceValue = DeviceObject.RhythmType, LibraryValue = LibraryObject.RhythmType,
                                             DisplayFormatter = value => RhythmTypeNames.GetFriendlyName ((RhythmType) value) };
      }
    }

    public IEnumerable<PhraseCorrelation> PhraseCorrelations {
      get {
        // Phrases are matched by position, so device phrase 2 is paired with library phrase 2.
        // With no library patch every pairing gets a null library phrase, and so none of them
        // reports a difference.
        return DeviceObject.Phrases.Select ((d, index) => new PhraseCorrelation (LibraryObject != null ? (Phrase) LibraryObject.Phrases[index] : null, (JamManPhrase) d));
      }
    }
    /// <summary>
    /// Short-circuits: the phrase pairings are only built when the patch's own settings all match.
    /// </summary>
    public override bool HasSettingsDifferences {
      get {
        return base.HasSettingsDifferences || PhraseCorrelations.Any (c => c.HasSettingsDifferences);
      }
    }
  }

  public class PhraseCorrelation : Correlation<Phrase, JamManPhrase>
  {
    public PhraseCorrelation ( Phrase libObject, JamManPhrase deviceObject) : base (libObject, deviceObject) {}

    protected override IEnumerable<SettingDifference> SettingsComparisons {
      get {
        yield return new SettingDifference { SettingName = "Time Signature", DeviceValue = DeviceObject.BeatsPerMeasure, LibraryValue = LibraryObject.BeatsPerMeasure };
        yield return new SettingDifference { SettingName = "Native Tempo", DeviceValue = DeviceObject.NativeTempo, LibraryValue = LibraryObject.NativeTempo };
        yield return new SettingDifference { SettingName = "Repeat Mode", DeviceValue = DeviceObject.RepeatMode, LibraryValue = LibraryObject.RepeatMode };
        yield return new SettingDifference { SettingName = "Reverse", DeviceValue = DeviceObject.IsPlaybackReversed, LibraryValue = LibraryObject.IsPlaybackReversed,
                                             DisplayFormatter = value => (bool) value ? "Yes" : "No"};
      }
    }
  }
}
