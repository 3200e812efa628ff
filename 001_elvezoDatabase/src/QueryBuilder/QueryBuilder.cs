/*
 * Defines the query-builder contract and a base class that holds the shared select-column list.
 * The column list replaces nulls and empty strings with defaults so readers get stable values.
 * GetFields puts an id column in front of that list, and where the id comes from depends on
 * whether the instance is an FTSQueryBuilder.
 */
using System.Linq;

using elvezo.Model;

namespace elvezo.Database.QueryBuilder
{
    /// <summary>
    /// Parameters are added through the two AddSearchParam overloads, and the result is read back
    /// with ToQuery.
    /// </summary>
    public interface IQueryBuilder
    {
        string ToQuery();
        void AddSearchParam(string field, string value);
        void AddSearchParam(string field, string value, string condition);
    }
    public class QueryBuilder : IQueryBuilder
    {
        private string _fullQuery;
        /// <summary>
        /// Select list shared by all builders. Text columns fall back to ''; bit_depth, channels,
        /// sample_rate and sync_point turn '' or null into 0; rating defaults to 3, date_added to
        /// the current time, and the is_ flags to 0. group is bracketed because it is an SQL
        /// keyword, and colorcode is looked up per row from the groups table by group name.
        /// </summary>
        private readonly string fields = @"ifnull(path, '') as path,
            ifnull(filename, '') as filename,
            ifnull(description, '') as description,
            length,
            case when bit_depth = '' or bit_depth is null then 0 else bit_depth end as bit_depth,
            case when channels = '' or channels is null then 0 else channels end as channels,
            ifnull(date_added, DATETIME('now')) as date_added,
            case when sample_rate = '' or sample_rate is null then 0 else sample_rate end as sample_rate,
            ifnull(type, '') as type,
            ifnull(cd_title, '') as cd_title, 
            ifnull(artist, '') as artist, 
            ifnull(coding_history, '') as coding_history, 
            ifnull(original_date, '') as original_date,
            ifnull(originator_ref, '') as originator_ref,
            ifnull(originator, '') as originator,
            ifnull(timecode, 0) as timecode, 
            ifnull(subcategory, '') as subcategory,
            ifnull(category, '') as category,
            ifnull(comments, '') as comments,
            ifnull(episode, '') as episode,
            ifnull(frame_rate, '') as frame_rate,
            [group], 
            ifnull(library, '') as library,
            ifnull(location, '') as location,
            ifnull(project_name, '') as project_name,
            case when rating = '' or rating is null then 3 else rating end as rating, 
            ifnull(tape, '') as tape,
            ifnull(scene, '') as scene,
            case when sync_point = '' or sync_point is null then 0 else sync_point end as sync_point, 
            ifnull(take, '') as take,
            ifnull(track_title, '') as track_title,
            ifnull(composer, '') as composer,
            ifnull(designer, '') as designer,
            ifnull(publisher, '') as publisher,
            ifnull(folder, '') as folder,
            ifnull(genre, '') as genre,
            ifnull(keywords, '') as keywords,
            ifnull(copyright, '') as copyright,
            ifnull(recordist, '') as recordist,
            ifnull(manufacturer, '') as manufacturer,
            ifnull(notes, '') as notes,
            ifnull(microphone, '') as microphone,
            ifnull(directory, '') as directory,
            ifnull(origination_time, '') as origination_time,
            ifnull(unique_id, '') as unique_id,
            ifnull(bpm, '') as bpm,
            ifnull(mood, '') as mood,
            ifnull(short_id, '') as short_id,
            ifnull(cue_number, '') as cue_number,
            ifnull(style, '') as style,
            ifnull(markers, '') as markers,
            ifnull(is_edited, 0) as is_edited,
            ifnull(is_split, 0) as is_split,
            ifnull(is_cloudpack, 0) as is_cloudpack,
            user1,user2,user3,user4,user5,user6,user7,user8,dummy,
            (select color from groups where groupname =[group]) as colorcode";
        public QueryBuilder()
        {
            _fullQuery = "";
        }
        public void AddSearchParam(string field, string value)
        {
        }

        public void AddSearchParam(string field, string value, string condition)
        {
        }

        public string ToQuery()
        {
            return _fullQuery;
        }
        /// <summary>
        /// For an FTSQueryBuilder the id comes from rowid aliased as id; for any other builder it
        /// comes from the id column. Either way, callers see an id column first.
        /// </summary>
        protected string GetFields()
        {
            if (this is FTSQueryBuilder)
                return "rowid as id, " + fields;
            else
                return "id, " + fields;
        }
    }
}
