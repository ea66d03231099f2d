/*
 * Reads the verified journal through Storage and turns it into setup, attendance rows, edits,
 * month seals and issues. It writes back only by appending journal entries. Every query re-reads
 * VerifiedEntries, so results reflect the journal at the moment of the call. Rows combines staff
 * versions, scans and live edits through Attendance.Count, but returns the frozen rows of a month
 * whose latest seal is closed. Seal recomputes those rows live and closes a month only after it
 * has ended with no review rows or open issues, and Change then refuses edits for that month.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace FenvaRen
{
    /// <summary>Manager workflows on journal data.</summary>
    public sealed class Desk
    {
        private readonly Storage storage;
        public Desk(Storage storage) { this.storage = storage; }
        public Setup Setup { get { return storage.CurrentSetup(); } }
        public void Save(Setup setup)
        {
            // The save time is forced past current.ChangedAt, so if the clock reads the same
            // instant or earlier, time becomes ChangedAt plus one tick and the new records still
            // sort after the setup they replace.
            var current=storage.CurrentSetup();var time=DateTimeOffset.UtcNow;if(time<=current.ChangedAt)time=current.ChangedAt.AddTicks(1);var records=new List<(string,string)>();
            // Staff are keyed by id plus effective date, so each dated version of a person is
            // compared and saved on its own.
            Record("staff",setup.Staff,current.Staff,s=>s.Id+s.Effective.ToString("yyyyMMdd"));
            Record("card",setup.Cards,current.Cards,c=>c.Digest);Record("rule",setup.Rules,current.Rules,r=>r.Id);
            // Limits is wrapped in one-element arrays with a constant key, so any difference saves
            // exactly one limits record.
            Record("board",setup.Boards,current.Boards,b=>b.Day.ToString("yyyyMMdd"));Record("limits",new[]{setup.Limits},new[]{current.Limits},_=>"");
            // Nothing is appended when no item differs from the current setup.
            if(records.Count>0)storage.Append(records);
            // Compares the JSON of the last item per key; only new keys or changed JSON are
            // recorded, and keys missing from the new setup produce no record.
            void Record<T>(string kind,IEnumerable<T> next,IEnumerable<T> old,Func<T,string> key)
            {var prior=old.GroupBy(key).ToDictionary(g=>g.Key,g=>JsonSerializer.Serialize(g.Last()));foreach(var item in next.GroupBy(key).Select(g=>g.Last()))if(!prior.TryGetValue(key(item),out var serialized)||serialized!=JsonSerializer.Serialize(item))records.Add((kind,JsonSerializer.Serialize(new Saved<T>{At=time,Value=item})));}
        }
        /// <summary>Staff versions in effect on the date.</summary>
        public List<Staff> People(DateTime? date=null)
        {
            var day=date??Attendance.Local(DateTimeOffset.UtcNow).Date;
            // Keeps, per id, the latest version effective on or before the day; a person whose
            // first version starts later is left out.
            return Setup.Staff.Where(p=>p.Effective.Date<=day.Date).GroupBy(p=>p.Id).Select(g=>g.OrderBy(p=>p.Effective).Last()).ToList();
        }
        /// <summary>False only for someone removed before the day: inactive in the version in effect then.</summary>
        public bool StartedBy(Staff person,DateTime day) { return People(day).FirstOrDefault(p=>p.Id==person.Id)?.Active!=false; }
        /// <summary>
        /// Produces at most one row per staff id per day over the inclusive range from..to.
        /// </summary>
        public List<DayRow> Rows(DateTime from,DateTime to,DateTimeOffset now,bool snapshots=true)
        {
            var entries=storage.VerifiedEntries();var changes=ReadEdits(entries).ToLookup(e=>(e.StaffId,e.Day.Date));var all=Scans(entries);var setup=Setup;var seals=Seals(entries);var rows=new List<DayRow>();
            foreach(var identity in setup.Staff.GroupBy(s=>s.Id))
            {
                // Scans are grouped using the latest staff version, while each day's counting
                // below uses the version in effect that day.
                var latest=identity.OrderBy(s=>s.Effective).Last();var groups=Attendance.Group(setup,latest,all);
                for(var day=from.Date;day<=to.Date;day=day.AddDays(1))
                {
                    var key=day.ToString("yyyy-MM",CultureInfo.InvariantCulture);
                    // With snapshots on, a closed month returns the rows stored in its seal, and
                    // no live edits or scans are applied.
                    if(snapshots&&seals.TryGetValue(key,out var seal)&&seal.Closed)rows.AddRange(seal.Rows.Where(row=>row.StaffId==latest.Id&&row.Day.Date==day));
                    else{var person=identity.Where(v=>v.Effective.Date<=day).OrderBy(v=>v.Effective).LastOrDefault();if(person==null)continue;groups.TryGetValue(day,out var scans);if(!person.Active&&(scans==null||scans.Count==0))continue;var pending=changes[(person.Id,day)].ToList();var row=Attendance.Count(setup,person,day,scans??new List<Scan>(),pending,now);if(scans!=null&&scans.Any(scan=>setup.CardHistory.Where(c=>c.Digest==scan.CardDigest&&c.ChangedAt<=scan.Time).OrderBy(c=>c.ChangedAt).LastOrDefault()?.Active==false)){row.Review=true;row.Status="بطاقة موقوفة عند المسح";}
                    // A live "review" edit clears the flag unless extra time is pending, departure
                    // is missing or a reason is still needed.
                    if(pending.Any(e=>e.Field=="review")&&!row.PendingExtra&&row.Status!="لم يسجل الانصراف"&&!row.NeedsReason)row.Review=false;rows.Add(row);}
                }
            }
            return rows;
        }
        public List<Scan> Scans() { return Scans(storage.VerifiedEntries()); }
        /// <summary>
        /// Sorted by scan time, which the pair detection in Issues relies on.
        /// </summary>
        static List<Scan> Scans(List<JournalEntry> entries)
        { return entries.Where(e=>e.Kind=="scan").Select(e=>JsonSerializer.Deserialize<Scan>(e.Payload)).OrderBy(s=>s.Time).ToList(); }
        public List<Edit> Edits(DateTime day,string staff)
        { return ReadEdits(storage.VerifiedEntries()).Where(e=>e.Day.Date==day.Date&&e.StaffId==staff).ToList(); }
        /// <summary>
        /// Drops the undo entries themselves and every edit whose journal id an undo targets, then
        /// orders the rest by At.
        /// </summary>
        static IEnumerable<Edit> ReadEdits(List<JournalEntry> entries)
        { var all=entries.Where(e=>e.Kind=="edit").Select(e=>(e.Id,Edit:JsonSerializer.Deserialize<Edit>(e.Payload))).ToList();var undone=new HashSet<string>(all.Where(e=>e.Edit.UndoId!=null).Select(e=>e.Edit.UndoId));return all.Where(e=>e.Edit.UndoId==null&&!undone.Contains(e.Id)).Select(e=>e.Edit).OrderBy(e=>e.At); }
        /// <summary>
        /// A closed day anywhere in the batch throws before anything is appended, so a batch is
        /// appended in full or not at all.
        /// </summary>
        public void Change(params Edit[] edits)
        {foreach(var edit in edits){if(Closed(edit.Day))throw new InvalidOperationException("الشهر مقفل.");edit.At=DateTimeOffset.UtcNow;edit.Author=string.IsNullOrWhiteSpace(edit.Author)?Environment.UserName:edit.Author;}
            storage.Append(edits.Select(edit=>("edit",JsonSerializer.Serialize(edit))));}
        /// <summary>
        /// Undoes the newest live edit and then walks back through older live edits, adding each
        /// one with the same staff, day, field and value. For example, three consecutive identical
        /// edits are undone together. The walk stops at the first mismatch or already-undone edit.
        /// It returns false when no live edit remains, and it goes through Change, so a closed
        /// month throws.
        /// </summary>
        public bool Undo()
        { var edits=storage.VerifiedEntries().Where(e=>e.Kind=="edit").OrderBy(e=>JsonSerializer.Deserialize<Edit>(e.Payload).At).ToList();var undone=new HashSet<string>(edits.Select(e=>JsonSerializer.Deserialize<Edit>(e.Payload).UndoId));var last=edits.LastOrDefault(e=>!undone.Contains(e.Id)&&JsonSerializer.Deserialize<Edit>(e.Payload).UndoId==null);if(last==null)return false;var source=JsonSerializer.Deserialize<Edit>(last.Payload);var batch=new List<Edit>{new Edit{StaffId=source.StaffId,Day=source.Day,Field="undo",UndoId=last.Id,Reason="التراجع عن التعديل"}};foreach(var old in edits.AsEnumerable().Reverse().SkipWhile(e=>e.Id!=last.Id).Skip(1)){var e=JsonSerializer.Deserialize<Edit>(old.Payload);if(undone.Contains(old.Id)||e.StaffId!=source.StaffId||e.Day!=source.Day||e.Field!=source.Field)break;if(e.Value!=source.Value)break;batch.Add(new Edit{StaffId=source.StaffId,Day=source.Day,Field="undo",UndoId=old.Id,Reason="التراجع عن التعديل"});}Change(batch.ToArray());return true; }
        public bool Closed(DateTime day) { var entries=storage.VerifiedEntries();return Seals(entries).TryGetValue(day.ToString("yyyy-MM",CultureInfo.InvariantCulture),out var seal)&&seal.Closed; }
        /// <summary>
        /// The newest seal by At decides each month's state, so a reopen after a close wins.
        /// </summary>
        static Dictionary<string,MonthSeal> Seals(List<JournalEntry> entries)
        {return entries.Where(x=>x.Kind=="month").Select(x=>JsonSerializer.Deserialize<MonthSeal>(x.Payload)).GroupBy(x=>x.Month).ToDictionary(x=>x.Key,x=>x.OrderBy(m=>m.At).Last());}
        public void Seal(DateTime date,bool close,string reason=null)
        {
            // Snapshots are off, so closing freezes freshly computed rows rather than an earlier
            // seal's rows.
            var first=new DateTime(date.Year,date.Month,1);var until=first.AddMonths(1).AddDays(-1);var rows=Rows(first,until,DateTimeOffset.UtcNow,false);
            // For example, closing March is refused until the local date is April 1 or later.
            if(close&&(Attendance.Local(DateTimeOffset.UtcNow).Date<=until||rows.Any(r=>r.Review)||Issues(first,until).Count>0))throw new InvalidOperationException("أكمل الشهر وراجع السجلات المعلّقة أولاً.");
            if(!close&&string.IsNullOrWhiteSpace(reason))throw new InvalidOperationException("اكتب سبب إعادة فتح الشهر.");
            // Device cursors are stored so scans journaled after closing can be reported later;
            // rows are kept only when closing.
            storage.Append("month",new MonthSeal{Month=first.ToString("yyyy-MM",CultureInfo.InvariantCulture),Closed=close,Reason=reason,Rows=close?rows:null,At=DateTimeOffset.UtcNow,Cursors=storage.Cursors()});
        }
        public sealed class Issue
        {
            public string Id { get; set; }
            public DateTimeOffset At { get; set; }
            public DateTime? Day { get; set; }
            public string Message { get; set; }
        }
        public List<Issue> Issues(DateTime from,DateTime to)
        {
            // Ids marked by Seen, whether journal entry ids or pair keys, hide the matching issue.
            var entries=storage.VerifiedEntries();var seen=new HashSet<string>(entries.Where(x=>x.Kind=="seen").Select(x=>JsonSerializer.Deserialize<string>(x.Payload)));
            var issues=entries.Where(x=>x.Kind=="event"&&!seen.Contains(x.Id)).Select(x=>{var e=JsonSerializer.Deserialize<Signal>(x.Payload);return new Issue{Id=x.Id,At=e.At,Message=e.Details};}).ToList();
            var seals=Seals(entries);
            foreach(var entry in entries.Where(e=>e.Kind=="scan"&&!seen.Contains(e.Id)))
            {
                var scan=JsonSerializer.Deserialize<Scan>(entry.Payload);var day=Attendance.ScanDay(scan.Time);
                if(scan.Kind==ScanKind.Unknown||scan.Kind==ScanKind.Stopped)issues.Add(new Issue{Id=entry.Id,At=scan.Time,Message=scan.Kind==ScanKind.Unknown?"بطاقة غير معروفة":"محاولة ببطاقة موقوفة"});
                var month=day.ToString("yyyy-MM",CultureInfo.InvariantCulture);
                // A scan in a closed month counts as late when its device had no cursor at closing
                // or its entry number exceeds that cursor.
                if(seals.TryGetValue(month,out var seal)&&seal.Closed&&(!seal.Cursors.TryGetValue(entry.Device,out var cursor)||entry.Number>cursor))
                    issues.Add(new Issue{Id=entry.Id,At=scan.Time,Day=day,Message="وصل مسح بعد إقفال الشهر. بقيت الأرقام المقفلة محفوظة."});
            }
            var setup=Setup;
            if(setup.Limits.DetectPairs)
            {
                // The name comes from the last version in list order, not the latest by Effective.
                var names=setup.Staff.GroupBy(s=>s.Id).ToDictionary(g=>g.Key,g=>g.Last().Name);
                var scans=Scans(entries).Where(s=>s.Kind is ScanKind.Arrival or ScanKind.Departure or ScanKind.Return&&s.StaffId!=null).ToList();
                var pairs=new List<(string Key,DateTime Day,DateTimeOffset Time,string Text)>();
                for(var i=1;i<scans.Count;i++)
                {
                    var a=scans[i-1];var b=scans[i];
                    // Only time-adjacent scans from two different staff within PairSeconds form a
                    // pair.
                    if(a.StaffId==b.StaffId||b.Time-a.Time>TimeSpan.FromSeconds(setup.Limits.PairSeconds))continue;
                    var ids=new[]{a.StaffId,b.StaffId}.OrderBy(x=>x).ToArray();
                    if(!names.ContainsKey(ids[0])||!names.ContainsKey(ids[1]))continue;
                    // Sorting the ids makes A-then-B and B-then-A share one key per week.
                    var day=Attendance.ScanDay(b.Time);pairs.Add((string.Format("{0:yyyyMMdd}-{1}",Attendance.Week(day),string.Join("-",ids)),day,b.Time,names[ids[0]]+" · "+names[ids[1]]));
                }
                // A pair is reported once its distinct days in a week exceed PairDays; the key
                // doubles as the issue Id, so Seen(key) dismisses it.
                foreach(var pair in pairs.GroupBy(p=>p.Key).Where(g=>g.Select(p=>p.Day).Distinct().Count()>setup.Limits.PairDays&&!seen.Contains(g.Key)))
                    issues.Add(new Issue{Id=pair.Key,At=pair.Last().Time,Message="بطاقتان متتاليتان في عدة أيام · "+pair.First().Text});
            }
            // An issue is dated by its Day when set, otherwise by the local date of At, and the
            // list is returned newest first.
            return issues.Where(x=>(x.Day??Attendance.Local(x.At).Date)>=from.Date&&(x.Day??Attendance.Local(x.At).Date)<=to.Date).OrderByDescending(x=>x.At).ToList();
        }
        public void Seen(string id) { storage.Append("seen",id); }
    }
}
