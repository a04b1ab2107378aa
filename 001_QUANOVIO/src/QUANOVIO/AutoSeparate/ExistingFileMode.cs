namespace QUANOVIO.AutoSeparate;

// Kept on SeparateSettings.FileMode; no value of it is read by the separation.
public enum ExistingFileMode
{
}
