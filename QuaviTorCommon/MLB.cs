using System;
using System.Net;
using System.Text;

using Newtonsoft.Json.Linq;

namespace QuaviTorCommon
{
    public static class MLB
    {
        #region Fields

        /// <summary>
        /// The MLB Stats API address of this season's standings; tests and tries point it at a
        /// server on this machine.
        /// </summary>
        public static string StandingsUrl = string.Format(
            "https://statsapi.mlb.com/api/v1/standings?leagueId=103,104&season={0}&standingsTypes=regularSeason&hydrate=team(division)",
            DateTime.Now.Year);

        #endregion

        #region Methods

        /// <summary>
        /// Downloads the standings and returns them as one HTML page, a heading and a table for
        /// each division with its teams in standings order. A failed download throws; an answer
        /// with no teams gives an empty string.
        /// </summary>
        public static string GetStandingsHtml()
        {
            string json;
            using (var webClient = new WebClient()) {
                json = webClient.DownloadString(StandingsUrl);
            }

            var divisions = new StringBuilder();
            foreach (JToken record in JObject.Parse(json).SelectTokens("records[*]")) {
                var rows = new StringBuilder();
                string divisionName = null;
                foreach (JToken teamRecord in record.SelectTokens("teamRecords[*]")) {
                    divisionName = divisionName ?? (string)teamRecord.SelectToken("team.division.name");
                    rows.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>\n",
                        Encode(teamRecord.SelectToken("team.name")), Encode(teamRecord["wins"]), Encode(teamRecord["losses"]),
                        Encode(teamRecord["winningPercentage"]), Encode(teamRecord["gamesBack"]));
                }
                if (rows.Length > 0) {
                    divisions.AppendFormat("<h2>{0}</h2>\n<table>\n<tr><th>Team</th><th>W</th><th>L</th><th>Pct</th><th>GB</th></tr>\n{1}</table>\n",
                        WebUtility.HtmlEncode(divisionName), rows);
                }
            }
            if (divisions.Length == 0) return string.Empty;

            return "<html>\n<head><title>MLB Standings</title></head>\n<body>\n" + divisions + "</body>\n</html>\n";
        }

        private static string Encode(JToken value)
        {
            return WebUtility.HtmlEncode((string)value);
        }

        #endregion
    }
}
