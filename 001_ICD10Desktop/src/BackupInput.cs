/*
 * Holds a file path and name with its BackupParts.
 */
using ICD10;
internal class BackupInput {public string Path,Name;public BackupParts Parts;}
