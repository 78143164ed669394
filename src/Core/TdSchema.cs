/*
 * Holds one SQLite script that lays out a brand-new database: six tables for POIs, their
 * categories and types, routes, tracks and supported versions, plus three indexes on POIs. Every
 * statement uses IF NOT EXISTS, so running the script on a database that already has these names
 * skips them and leaves existing tables, columns and rows untouched, even when their layout
 * differs. The statements are joined with semicolons and newlines into a single string, so
 * whatever runs it must execute several statements from one command text.
 */
namespace TDDiagnostics.Core;

/// <summary>
/// SQLite schema used to seed entirely-fresh TD databases.
/// </summary>
internal static class TdSchema
{
    /// <summary>
    /// Column types follow SQLite affinity rules: nvarchar contains CHAR and gets TEXT affinity,
    /// float gets REAL, int gets INTEGER, and datetime matches no rule and falls to NUMERIC, so
    /// dates keep whatever form the writer supplies. COLLATE NOCASE makes equality, ORDER BY and
    /// the IDX_Name index compare ASCII letters case-insensitively, so "Oak" matches "oak". Each Id
    /// is an AUTOINCREMENT rowid alias, so deleted ids are not reused and SQLite keeps the counter
    /// in sqlite_sequence. POITypeId and POICategoryId declare no foreign key, so the schema never
    /// checks them against POITypes or POICategories.
    /// </summary>
    public const string SchemaDdl =
        "CREATE TABLE IF NOT EXISTS \"POICategories\" (\n" +
        "    \"Id\" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\n" +
        "    \"Name\" nvarchar COLLATE NOCASE,\n" +
        "    \"ThumbnailName\" nvarchar COLLATE NOCASE\n" +
        ");\n" +
        "CREATE TABLE IF NOT EXISTS \"POIs\" (\n" +
        "    \"Id\" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\n" +
        "    \"GUID\" nvarchar COLLATE NOCASE,\n" +
        "    \"Identifier\" nvarchar COLLATE NOCASE,\n" +
        "    \"Name\" nvarchar COLLATE NOCASE,\n" +
        "    \"Address\" nvarchar COLLATE NOCASE,\n" +
        "    \"POITypeId\" int,\n" +
        "    \"POICategoryId\" int,\n" +
        "    \"Description\" nvarchar COLLATE NOCASE,\n" +
        "    \"Comment\" nvarchar COLLATE NOCASE,\n" +
        "    \"Phone\" nvarchar COLLATE NOCASE,\n" +
        "    \"Source\" nvarchar COLLATE NOCASE,\n" +
        "    \"WebSite\" nvarchar COLLATE NOCASE,\n" +
        "    \"ExifInfo\" nvarchar COLLATE NOCASE,\n" +
        "    \"Latitude\" float,\n" +
        "    \"Longitude\" float,\n" +
        "    \"Elevation\" float,\n" +
        "    \"OriginalPathname\" nvarchar COLLATE NOCASE,\n" +
        "    \"Attachment\" nvarchar COLLATE NOCASE,\n" +
        "    \"Rating\" int,\n" +
        "    \"HashTags\" nvarchar COLLATE NOCASE\n" +
        ");\n" +
        "CREATE TABLE IF NOT EXISTS \"POITypes\" (\n" +
        "    \"Id\" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\n" +
        "    \"Name\" nvarchar COLLATE NOCASE,\n" +
        "    \"ThumbnailName\" nvarchar COLLATE NOCASE\n" +
        ");\n" +
        "CREATE TABLE IF NOT EXISTS \"Routes\" (\n" +
        "    \"Id\" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\n" +
        "    \"GUID\" nvarchar COLLATE NOCASE,\n" +
        "    \"Identifier\" nvarchar COLLATE NOCASE,\n" +
        "    \"Name\" nvarchar COLLATE NOCASE,\n" +
        "    \"Attachment\" nvarchar COLLATE NOCASE,\n" +
        "    \"Description\" nvarchar COLLATE NOCASE,\n" +
        "    \"Source\" nvarchar COLLATE NOCASE,\n" +
        "    \"WebSite\" nvarchar COLLATE NOCASE,\n" +
        "    \"Start\" datetime,\n" +
        "    \"End\" datetime,\n" +
        "    \"DurationHours\" float,\n" +
        "    \"Distance\" float,\n" +
        "    \"StartLatitude\" float,\n" +
        "    \"StartLongitude\" float,\n" +
        "    \"EndLatitude\" float,\n" +
        "    \"EndLongitude\" float,\n" +
        "    \"PointCount\" int,\n" +
        "    \"Rating\" int,\n" +
        "    \"TopSpeed\" float,\n" +
        "    \"AverageSpeed\" float,\n" +
        "    \"Curves\" float,\n" +
        "    \"Curviness\" float,\n" +
        "    \"Difficulty\" int,\n" +
        "    \"DifficultyDisplayText\" nvarchar COLLATE NOCASE,\n" +
        "    \"ElevationMax\" float,\n" +
        "    \"ElevationDeltaTotal\" float,\n" +
        "    \"ElevationDeltaUp\" float,\n" +
        "    \"ElevationDeltaDown\" float,\n" +
        "    \"HashTags\" nvarchar COLLATE NOCASE\n" +
        ");\n" +
        "CREATE TABLE IF NOT EXISTS \"SupportedVersions\" (\n" +
        "    \"Id\" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\n" +
        "    \"Version\" nvarchar COLLATE NOCASE NOT NULL\n" +
        ");\n" +
        "CREATE TABLE IF NOT EXISTS \"Tracks\" (\n" +
        "    \"Id\" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\n" +
        "    \"GUID\" nvarchar COLLATE NOCASE,\n" +
        "    \"Identifier\" nvarchar COLLATE NOCASE,\n" +
        "    \"Name\" nvarchar COLLATE NOCASE,\n" +
        "    \"Attachment\" nvarchar COLLATE NOCASE,\n" +
        "    \"Description\" nvarchar COLLATE NOCASE,\n" +
        "    \"Source\" nvarchar COLLATE NOCASE,\n" +
        "    \"WebSite\" nvarchar COLLATE NOCASE,\n" +
        "    \"Start\" datetime,\n" +
        "    \"End\" datetime,\n" +
        "    \"DurationHours\" float,\n" +
        "    \"Distance\" float,\n" +
        "    \"TopSpeed\" float,\n" +
        "    \"AverageSpeed\" float,\n" +
        "    \"Curves\" float,\n" +
        "    \"Curviness\" float,\n" +
        "    \"Difficulty\" int,\n" +
        "    \"DifficultyDisplayText\" nvarchar COLLATE NOCASE,\n" +
        "    \"ElevationMax\" float,\n" +
        "    \"ElevationDeltaTotal\" float,\n" +
        "    \"ElevationDeltaUp\" float,\n" +
        "    \"ElevationDeltaDown\" float,\n" +
        "    \"StartLatitude\" float,\n" +
        "    \"StartLongitude\" float,\n" +
        "    \"EndLatitude\" float,\n" +
        "    \"EndLongitude\" float,\n" +
        "    \"PointCount\" int,\n" +
        "    \"Rating\" int,\n" +
        "    \"HashTags\" nvarchar COLLATE NOCASE\n" +
        ");\n" +
        "CREATE INDEX IF NOT EXISTS \"IDX_Name\" ON \"POIs\" (\"Name\");\n" +
        "CREATE INDEX IF NOT EXISTS \"IDX_Latitude\" ON \"POIs\" (\"Latitude\");\n" +
        "CREATE INDEX IF NOT EXISTS \"IDX_Longitude\" ON \"POIs\" (\"Longitude\");";
}
