/*
 * Plain data holders for a diagnosis report: counters, flags, and lists of findings and save
 * stamps. All members are public fields, and every list starts empty, so serializers and callers
 * can fill them directly.
 */
using System.Collections.Generic;

namespace Circle {
public sealed class Finding {public string id,level,title,detail;public int count;public List<string> examples=new List<string>();}
public sealed class SaveStamp {public string id,name,scope,hash,written;public long size;}
public sealed class Diagnosis {
 public int files,directories,modules,archives,backups,checkedRefs,saved,profiles,virtualFiles,skipped,declared;public bool partial,protectedFolder,admin,adminFlag;
 public bool virtualIncomplete;public int deniedFiles,deniedFolders,deniedBackups,readOnlyFiles,lockedFiles,wowProcesses,otherClients,unknownClients,virtualNewer,characters,checkedLua;
 /// <summary>
 /// freeBytes is -1 until measured, which keeps it apart from a real zero.
 /// </summary>
 public long bytes,freeBytes=-1;public string defender,diskFormat,root,version,checkedAt;
 public List<Finding> findings=new List<Finding>();public List<SaveStamp> settings=new List<SaveStamp>(),marks=new List<SaveStamp>();}
}
