/*
 * Holds the persisted world state for shared beds and the small policies around it. WorldData,
 * made of links and rest receipts, is saved and loaded through XmlStore. Authority wraps it and
 * manages link membership and per-player occupancy reservations that expire by time. It also keeps
 * a per-night snapshot of pairs with both partners present. Any link change raises Revision or
 * drops snapshot entries, so rewards are only granted for an unchanged pairing. The remaining
 * types are independent helpers for bed identity, names, dream choice, custom text, retry timing
 * and request replay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace WhySleepAlone.Model
{
    public sealed class Link
    {
        public long User;
        public uint Id;
        public long A;
        public long B;
        public bool Open;
        public int BedPrefab;
        public long Revision;
        public float SpawnX;
        public float SpawnY;
        public float SpawnZ;
        [XmlIgnore]
        public string Key { get { return User.ToString(CultureInfo.InvariantCulture)+":"+Id.ToString(CultureInfo.InvariantCulture);} }
        /// <summary>
        /// Player 0 never matches, so an empty partner slot (B == 0) is not taken for a member.
        /// </summary>
        public bool Contains(long player) { return player != 0 && (A == player || B == player); }
        public string OwnerName = "";
        public string PartnerName = "";
        public string BedToken = "";
    }

    public sealed class Receipt
    {
        public long Player;
        public int Day;
        public long Expires;
        public string Token = "";
        public float Health = 1.1f;
        public float Stamina = 1.1f;
        public float Eitr = 1.1f;
    }

    public sealed class WorldData
    {
        public long World;
        public int Schema = 1;
        public List<Link> Links = new List<Link>();
        public List<Receipt> Receipts = new List<Receipt>();
    }

    public sealed class Reservation
    {
        public long Player;
        public string Bed = "";
        public double Until;
        public bool Verified;
    }

    public sealed class Pair
    {
        public string Bed = "";
        public long A;
        public long B;
        public long Revision;
    }

    public sealed class Authority
    {
        public WorldData Data;
        public readonly Dictionary<long, Reservation> Occupants = new Dictionary<long, Reservation>();
        private readonly List<Pair> _night = new List<Pair>();
        /// <summary>
        /// On load, partnered links are forced closed and both names are cleaned. A link without a
        /// partner keeps no partner name.
        /// </summary>
        public Authority(WorldData data){Data=data;foreach(var l in data.Links){if(l.B!=0)l.Open=false;l.OwnerName=SharedBedPersistence.CleanName(l.OwnerName);l.PartnerName=l.B==0?"":SharedBedPersistence.CleanName(l.PartnerName);}}
        /// <summary>
        /// Returns true only when a stored name actually changes. A name that cleans to empty is
        /// rejected.
        /// </summary>
        public bool UpdateName(long player,string name){var l=ForPlayer(player);name=SharedBedPersistence.CleanName(name);if(l==null||name.Length==0)return false;if(l.A==player){if(l.OwnerName==name)return false;l.OwnerName=name;}else{if(l.PartnerName==name)return false;l.PartnerName=name;}return true;}
        /// <summary>
        /// Releases both reservations and drops the bed's night entry before emptying the slot. The
        /// Revision bump makes any older snapshot of this link fail.
        /// </summary>
        public void UnlinkPartner(string bed){var l=Find(bed);if(l==null)return;Release(l.A);Release(l.B);Invalidate(bed);l.B=0;l.PartnerName="";l.Open=false;l.Revision++;}
        public Link Find(string bed){return Data.Links.FirstOrDefault(x=>x.Key==bed);} public Link ForPlayer(long player){return Data.Links.FirstOrDefault(x=>x.Contains(player));}
        /// <summary>
        /// Toggles the owner's invitation, creating the link on first use, so the first call
        /// returns "open" and the next "closed". It fails with "stale" if another player owns the
        /// key and "occupied" if a partner is present. An owner linked to a different bed leaves it
        /// first, which deletes that link if they owned it.
        /// </summary>
        public string Invite(long user,uint id,long owner){ if(owner==0)return "invalid"; var key=user.ToString(CultureInfo.InvariantCulture)+":"+id.ToString(CultureInfo.InvariantCulture); var l=Find(key); if(l!=null&&l.A!=owner)return "stale"; if(l!=null&&l.B!=0)return "occupied"; var mine=ForPlayer(owner); if(mine!=null&&mine.Key!=key)Leave(owner); if(l==null){l=new Link{User=user,Id=id,A=owner};Data.Links.Add(l);} l.Open=!l.Open;l.Revision++; return l.Open?"open":"closed";}
        /// <summary>
        /// Checks run in order: unknown bed, player 0 or the owner joining is "invalid"; the
        /// existing partner gets "linked" again; then "full" and "closed". A joiner linked
        /// elsewhere leaves that link before taking the slot.
        /// </summary>
        public string Join(string bed,long player){var l=Find(bed);if(l==null||player==0||l.A==player)return"invalid";if(l.B==player)return"linked";if(l.B!=0)return"full";if(!l.Open)return"closed";if(ForPlayer(player)!=null)Leave(player);l.B=player;l.Open=false;l.Revision++;return"linked";}
        /// <summary>
        /// Iterates over a copy because the list is modified. An owner leaving deletes the link and
        /// frees the partner's reservation. A partner leaving only empties slot B and bumps
        /// Revision.
        /// </summary>
        public void Leave(long player){Release(player);foreach(var l in Data.Links.Where(x=>x.Contains(player)).ToArray()){Invalidate(l.Key);if(l.A==player){Release(l.B);Data.Links.Remove(l);}else{l.B=0;l.PartnerName="";l.Open=false;l.Revision++;}}}
        public void Remove(string bed){var l=Find(bed);if(l==null)return;Release(l.A);Release(l.B);Data.Links.Remove(l);Invalidate(bed);}
        /// <summary>
        /// Expired rows are purged first. A player who already holds a reservation gets true only
        /// for that same bed, and it is not extended. A bed allows at most two reservations, each
        /// starting with a window of 8 time units.
        /// </summary>
        public bool Reserve(string bed,long player,double now){Expire(now);var l=Find(bed);if(l==null||!l.Contains(player))return false;Reservation own;if(Occupants.TryGetValue(player,out own))return own.Bed==bed;if(Occupants.Values.Count(x=>x.Bed==bed)>=2)return false;Occupants[player]=new Reservation{Player=player,Bed=bed,Until=now+8};return true;}
        /// <summary>
        /// Only a live matching reservation can be confirmed. Confirmation marks it verified and
        /// resets its window to 5 from now, so presence must be reconfirmed to last.
        /// </summary>
        public void Confirm(long player,string bed,double now){Reservation row;if(Occupants.TryGetValue(player,out row)&&row.Bed==bed&&row.Until>=now){row.Verified=true;row.Until=now+5;}}
        /// <summary>
        /// Drops the night entry for the player's bed before removing the row, so a pair cannot be
        /// rewarded after one partner releases.
        /// </summary>
        public void Release(long player){Reservation row;if(Occupants.TryGetValue(player,out row))Invalidate(row.Bed);Occupants.Remove(player);}
        /// <summary>
        /// Rows whose Until is strictly earlier than now are released. The keys are copied first
        /// because Release edits the dictionary.
        /// </summary>
        public void Expire(double now){foreach(var k in Occupants.Where(x=>x.Value.Until<now).Select(x=>x.Key).ToArray())Release(k);}
        private void Invalidate(string bed){_night.RemoveAll(x=>x.Bed==bed);}
        private bool Present(long player,string bed,double now){Reservation row;return Occupants.TryGetValue(player,out row)&&row.Bed==bed&&row.Verified&&row.Until>=now;}
        /// <summary>
        /// Snapshots each partnered link whose two members are both verified and present, recording
        /// its Revision for later comparison.
        /// </summary>
        public void BeginNight(double now){_night.Clear();foreach(var l in Data.Links){if(l.B!=0&&Present(l.A,l.Key,now)&&Present(l.B,l.Key,now))_night.Add(new Pair{Bed=l.Key,A=l.A,B=l.B,Revision=l.Revision});}}
        /// <summary>
        /// The snapshot is cleared after capture, so a second call without BeginNight returns an
        /// empty list.
        /// </summary>
        public List<long> CompleteNight(double now,int day){ var rewards=CaptureNightRewards(now,day); EndNight(); return rewards;}
        public void EndNight(){ _night.Clear();}
        public List<long> CaptureNightRewards(double now,int day){
            var players=new List<long>();
            // A pair counts only if its link still exists with the same members and Revision, and
            // both players are still present. Each player is then skipped if a receipt exists for
            // this day or later, for example a receipt with Day 7 blocks day 7. Distinct removes
            // duplicate ids.
            foreach(var pair in _night){var l=Find(pair.Bed);if(l==null||l.Revision!=pair.Revision||l.A!=pair.A||l.B!=pair.B)continue;if(!Present(pair.A,pair.Bed,now)||!Present(pair.B,pair.Bed,now))continue;foreach(var player in new[]{pair.A,pair.B}){if(!Data.Receipts.Any(x=>x.Player==player&&x.Day>=day))players.Add(player);}}
            return players.Distinct().ToList();
        }
    }

    public sealed class BedIdentityCandidate
    {
        public long User;
        public long Owner;
        public uint Id;
        public int Prefab;
        public float SpawnX;
        public float SpawnY;
        public float SpawnZ;
        public string Token = "";
    }

    public static class BedIdentity
    {
        public static BedIdentityCandidate Resolve(Link link, IEnumerable<BedIdentityCandidate> candidates)
        {
            // Only candidates owned by the link owner are considered. BedPrefab 0 accepts any
            // prefab. With a token, exactly one candidate must carry it; none or several give
            // null.
            var owned = candidates.Where(c =>
                c.Owner == link.A && (link.BedPrefab == 0 || c.Prefab == link.BedPrefab)).ToList();
            if (!string.IsNullOrEmpty(link.BedToken))
            {
                var exactMatches = owned.Where(c => c.Token == link.BedToken).ToList();
                return exactMatches.Count == 1 ? exactMatches[0] : null;
            }
            // Only pre-token legacy links may use proximity. The range is tiny and
            // rejects ambiguous or materially moved candidates.
            var matches = owned.Where(c => DistanceSquared(c, link) <= 0.01f).ToList();
            return matches.Count == 1 ? matches[0] : null;
        }
        private static float DistanceSquared(BedIdentityCandidate c, Link l)
        {
            float dx=c.SpawnX-l.SpawnX, dy=c.SpawnY-l.SpawnY, dz=c.SpawnZ-l.SpawnZ; return dx*dx+dy*dy+dz*dz;
        }
        /// <summary>
        /// Changing User and Id changes Key, so callers holding the old key string will no longer
        /// find this link through Find.
        /// </summary>
        public static void Bind(Link link, BedIdentityCandidate candidate)
        {
            link.User=candidate.User; link.Id=candidate.Id; link.BedPrefab=candidate.Prefab; link.BedToken=candidate.Token;
        }
    }

    public sealed class BedPrefabNames
    {
        private readonly HashSet<string> _names=new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// piece_bed02 is always present. Entries are trimmed, empty ones skipped and matching is
        /// ordinal and case-sensitive, so " a, ,b" yields piece_bed02, a and b.
        /// </summary>
        public BedPrefabNames(string csv){_names.Add("piece_bed02");foreach(var raw in 
            (csv??"").Split(','))
        {var n=raw.Trim();if(n.Length!=0)_names.Add(n);}}
        public IEnumerable<string> Names{get{return _names;}}
        public bool Contains(string name){return _names.Contains(name);}
    }

    public static class CharacterIdentity
    {
        public static long Resolve(long connection,long owner,long characterPlayer,long localProfile=0)
        {
            // Gives a player id only when the connection is nonzero and owns the object, and the
            // character id is nonzero. A nonzero local profile must also equal the character id;
            // otherwise the result is 0.
            if(connection==0||owner!=connection||characterPlayer==0)return 0;
            if(localProfile!=0&&localProfile!=characterPlayer)return 0;
            return characterPlayer;
        }
    }

    public sealed class ClientSyncRetry
    {
        private double _next;
        public int Attempts { get; private set; }
        public void Reset(){Attempts = 0;_next = 0;}
        /// <summary>
        /// Unsynchronized sends at t=0, 3, 6 and 9 raise Attempts to 1, 2, 3 and 4. The fourth sets
        /// the next time to 24, and every later wait is 15. Synchronized sends wait 15 without
        /// counting. Attempts stops at int.MaxValue instead of wrapping.
        /// </summary>
        public bool ShouldSend(double now,bool peerReady,bool synchronized)
        {
            if(!peerReady||now<_next) return false;
            if(!synchronized&&Attempts<int.MaxValue) Attempts++;
            _next = now + (synchronized||Attempts>=4 ? 15 : 3);
            return true;
        }
    }

    public sealed class CustomTextBank
    {
        public const int MaxFileBytes=1024*1024;
        public const int MaxLineLength=4096;
        public const int MaxEntries=512;
        public const string Example="# Why Sleep Alone? custom text / textos personalizados (UTF-8)\n"+
            "# One entry per line. Una frase por línea. Comments start with #.\n"+
            "# Edit, then restart the game or reload the BepInEx config.\n"+
            "# Edita y reinicia el juego o recarga la configuración BepInEx.\n\n[Dreams]\n"+
            "# You dream of the first house you built together...\n# Sueñas con la primera casa que construisteis juntos...\n\n"+
            "[Wake]\n# You wake beside the reason you keep coming home.\n"+
            "# Despiertas junto a la razón por la que siempre vuelves a casa.\n";
        public string[] Dreams=Array.Empty<string>();
        public string[] Wake=Array.Empty<string>();
        public readonly Dictionary<string,string> Text=new Dictionary<string,string>(StringComparer.Ordinal);
        public string Warning="";
        public static CustomTextBank Parse(string source)
        {
            var bank=new CustomTextBank(); var d=new List<string>();var w=new List<string>();string section="";
            // The byte-order mark is stripped. Blank and # lines are skipped, and headers match
            // case-insensitively. An unknown header disables collection until the next known one.
            // Warning keeps only the latest message.
            using(var sha=System.Security.Cryptography.SHA256.Create()){using(var reader=new StringReader(source.TrimStart('\uFEFF'))){string raw;
            while((raw=reader.ReadLine())!=null){var line=raw.Trim(); if(line.Length==0||line.StartsWith("#",StringComparison.Ordinal))continue; if(line.StartsWith("[",StringComparison.Ordinal)){if(string.Equals(line,"[Dreams]",StringComparison.OrdinalIgnoreCase))section="sleep";else if(string.Equals(line,"[Wake]",StringComparison.OrdinalIgnoreCase))section="wake";else {section="";bank.Warning="Unknown or malformed section ignored / Seccion desconocida ignorada.";}continue;} if(section.Length==0){bank.Warning="Text outside a known section ignored / Texto fuera de seccion ignorado.";continue;}
            // An over-long line, or a line after MaxEntries keys are already in its section, is
            // skipped with a warning rather than truncated.
            var list=section=="sleep"?d:w;if(line.Length>MaxLineLength||list.Count>=MaxEntries){bank.Warning="Custom text limits exceeded; excess ignored / Limites excedidos; exceso ignorado.";continue;}
            // The key is "custom.sleep." or "custom.wake." plus the SHA-256 hex of the trimmed
            // line. An identical line repeated in the same section is stored once.
            var key="custom."+section+"."+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(line))).Replace("-","");
            if(!bank.Text.ContainsKey(key)){bank.Text.Add(key,line);list.Add(key);} }}}
            bank.Dreams=d.ToArray();bank.Wake=w.ToArray();return bank;
        }
        public static CustomTextBank Load(string path)
        {
            try{
                // Writes the example file when none exists. If CreateNew fails because another
                // process created the file meanwhile, reading continues; the error is rethrown
                // only if the file is still absent.
                if(!File.Exists(path)){try{
                    using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read))
                    using(var writer=new StreamWriter(output,new UTF8Encoding(false)))writer.Write(Example);
                }catch(IOException){if(!File.Exists(path))throw;}}
                using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){
                    if(input.Length>MaxFileBytes)return new CustomTextBank{Warning="Custom file exceeds 1 MiB / Archivo supera 1 MiB."};
                    using(var reader=new StreamReader(input,new UTF8Encoding(false,true),false)){
                        // The buffer is one char longer than the limit, so reading past it can be
                        // detected. The strict decoder throws on invalid UTF-8, which the filter
                        // below turns into a warning bank.
                        var chars=new char[MaxFileBytes+1];var n=reader.ReadBlock(chars,0,chars.Length);
                        if(n>MaxFileBytes)return new CustomTextBank{Warning="Custom file too large / Archivo demasiado grande."};
                        return Parse(new string(chars,0,n));
                    }
                }
            }catch(Exception e)when(e is IOException||e is UnauthorizedAccessException||e is System.Security.SecurityException||e is DecoderFallbackException||e is ArgumentException||e is NotSupportedException){return new CustomTextBank{Warning="Cannot read custom text; using built-in fallback / No se puede leer texto personalizado: "+e.Message};}
        }
        /// <summary>
        /// Custom mode uses custom text whenever any is available. Mixed uses it only when
        /// includeMixed is set and roll is 0 to 9.
        /// </summary>
        public static bool UseCustom(string mode, bool includeMixed, int roll, int available)
        {
            return available>0 && (mode=="Custom" || mode=="Mixed" && includeMixed && roll<10);
        }
    }

    public static class DreamSelection
    {
        public static string Bucket(string tone,string intensity,int roll)
        {
            if(roll<0||roll>=100) throw new ArgumentOutOfRangeException("roll");
            // Over rolls 0 to 99, Mixed splits 45 Neutral, 30 Romantic, 20 Bawdy Mild and 5 Bawdy
            // Spicy. Bawdy with Spicy intensity gives spicy for rolls 35 to 99. Any unknown tone
            // falls to Neutral.
            if(tone=="Mixed")return roll<45?"Neutral":roll<75?"Romantic":roll<95?"Bawdy Mild":"Bawdy Spicy";
            if(tone=="Bawdy") return intensity=="Spicy" && roll>=35 ? "Bawdy Spicy" : "Bawdy Mild";
            if(tone=="Romantic") return "Romantic";
            return "Neutral";
        }
        public static string Tone(string bucket)
        {
            return bucket.StartsWith("Bawdy",StringComparison.Ordinal) ? "Bawdy":bucket;
        }
    }

    public sealed class DreamHistory
    {
        private readonly int _capacity; private readonly Queue<string> _recent=new Queue<string>();
        public DreamHistory(int capacity){_capacity=Math.Max(0,capacity);}
        public bool Contains(string key){return _recent.Contains(key);}
        /// <summary>
        /// random(n) must return 0 to n-1, or this throws. With keys a, b, c and a recent, fresh is
        /// 2 and random giving 1 picks c, since offset is tested before decrementing. If every key
        /// is recent, history is cleared and all keys are eligible.
        /// </summary>
        public string Pick(IReadOnlyList<string> keys,Func<int,int> random,bool avoidRepeat)
        {
            if(keys.Count==0)return"";int fresh=0;
            for(int i=0;i<keys.Count;i++)if(!avoidRepeat||!Contains(keys[i]))fresh++;
            bool exhausted=fresh==0;int offset=random(exhausted?keys.Count:fresh);
            for(int i=0;i<keys.Count;i++)if((exhausted||!avoidRepeat)||!Contains(keys[i])){if(offset--==0){if(exhausted)_recent.Clear();Remember(keys[i]);return keys[i];}}
            throw new InvalidOperationException("Random selection out of range");
        }
        private void Remember(string key)
        {
            // A key already remembered moves to the back instead of being duplicated. The oldest
            // keys are then trimmed to capacity, so capacity 0 remembers nothing.
            if(_recent.Contains(key)){int n=_recent.Count;while(n-->0){var item=_recent.Dequeue();if(item!=key)_recent.Enqueue(item);}}
            _recent.Enqueue(key);while(_recent.Count>_capacity)_recent.Dequeue();
        }
    }

    public sealed class PendingDreamSession
    {
        private long _session;private string _text="";private bool _consumed;
        public bool CanPrepare(long session)
        {
            // Session 0 is never accepted, and a session cannot be prepared twice. The first text
            // wins until Clear resets the session.
            return session != 0 && session != _session;
        }
        public void Prepare(long session,string text)
        {
            if(!CanPrepare(session))return;
            _session=session;_text=text;_consumed=false;
        }
        public bool TryConsume(long session,out string text)
        {
            // Text is handed out at most once per prepared session. An empty prepared text never
            // counts as consumable.
            text="";if(session==0||session!=_session||_consumed||string.IsNullOrEmpty(_text))return false;
            text=_text;_text="";_consumed=true;return true;
        }
        public void Clear(long session=0)
        {
            // Passing 0 clears unconditionally. A different nonzero session leaves the pending
            // state untouched.
            if(session!=0&&session!=_session)return;
            _session=0;_text="";_consumed=false;
        }
    }

    public sealed class RequestJournal<T> where T:class
    {
        private long _latest;
        private T _reply;
        public bool IsNew(long request)
        {
            // Only strictly increasing ids are new. Replay returns the stored reply for the latest
            // id alone; older ids, and a latest id never remembered, give null.
            return request>_latest;
        }
        public T Replay(long request)
        {
            return request==_latest ? _reply : null;
        }
        public void Remember(long request,T reply)
        {
            if(request>_latest){_latest=request;_reply=reply;}
        }
    }

    public static class SharedBedPersistence
    {
        public static string CleanName(string value)
        {
            if(string.IsNullOrWhiteSpace(value))return"";
            // Drops control characters and '<', '>' and '$', stops after 64 kept characters, then
            // trims. The result can therefore be shorter than 64.
            var b=new StringBuilder();foreach(var c in value){if(char.IsControl(c)||c=='<'||c=='>'||c=='$')continue;b.Append(c);if(b.Length>=64)break;}return b.ToString().Trim();
        }
        public static bool ShouldLeaveOnSpawnChange(bool writing,bool resolving,bool ready,bool localAlive,
            bool sameProfile,bool hasPoint,bool matches)
        {return !writing && !resolving && ready && localAlive && sameProfile && hasPoint && !matches;}
    }

    public sealed class SpawnRestoreGate
    {
        private bool _attempted;
        public void Reset(){_attempted=false;}
        public bool ShouldRestore(bool hasPoint)
        {if(_attempted)return false;_attempted=true;return!hasPoint;}
    }

    public static class VanillaDreamPolicy
    {
        public static bool IsOrdinary(string text,float chance,int trueKeys,int falseKeys)
        {
            // Counts as ordinary only with no key conditions, a chance of exactly 0.5 and text
            // equal to one of the seventeen listed keys.
            if(trueKeys!=0||falseKeys!=0||chance!=.5f||text==null)return false;
            switch(text){case "$dream_random01":case "$dream_random11":case "$dream_random02":case "$dream_random12":
                case "$dream_random03":case "$dream_random13":case "$dream_random04":case "$dream_random14":
                case "$dream_random05":case "$dream_random15":case "$dream_random06":case "$dream_random16":
                case "$dream_random07":case "$dream_random17":case "$dream_random08":case "$dream_random09":
                case "$dream_random10":return true;default:return false;}
        }
    }

    public static class XmlStore
    {
        /// <summary>
        /// One serializer per type, created on first use and reused through the static generic
        /// holder.
        /// </summary>
        private static class Serializer<T>{internal static readonly XmlSerializer Instance=new XmlSerializer(typeof(T));}
        /// <summary>
        /// Reporting UTF-8 makes the XML declaration say utf-8 instead of the utf-16 that a plain
        /// StringWriter reports.
        /// </summary>
        private sealed class Utf8Writer:StringWriter{public override Encoding Encoding{get{return Encoding.UTF8;}}}
        public static string Encode<T>(T value)
        {using(var w=new Utf8Writer()){Serializer<T>.Instance.Serialize(w,value);return w.ToString();}}
        public static T Decode<T>(string text)
        {if(text.Length>2000000)throw new InvalidDataException("Data too large");
         using(var r=XmlReader.Create(new StringReader(text),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=2000000}))
            return(T)(Serializer<T>.Instance.Deserialize(r)??throw new InvalidDataException("Empty XML"));}
        public static void Save(string path,WorldData data)
        {Directory.CreateDirectory(Path.GetDirectoryName(path));var tmp=path+".tmp";var b=Encoding.UTF8.GetBytes(Encode(data));
         using(var s=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){s.Write(b,0,b.Length);s.Flush(true);}
         if(File.Exists(path))File.Replace(tmp,path,path+".bak");else File.Move(tmp,path);}
    }
}
