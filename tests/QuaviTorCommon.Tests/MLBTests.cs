/*
 * Each test starts Python's http.server over a fresh folder, writes a JSON file shaped like the
 * standings answer, points MLB.StandingsUrl at it and checks the HTML that comes back.
 */
using System.IO;
using System.Net;
using Xunit;

namespace QuaviTorCommon.Tests
{
    /// <summary>
    /// MLB.GetStandingsHtml as MainWindow.GetStandings calls it, against Python's http.server
    /// serving the JSON that each test writes.
    /// </summary>
    public class MLBTests
    {
        /// <summary>
        /// http.server takes the port as a positional argument and serves the folder given by
        /// --directory.
        /// </summary>
        private const string httpServerArguments = "-m http.server {0} --bind 127.0.0.1 --directory {1}";

        /// <summary>
        /// Builds a teamRecords entry holding only the fields GetStandingsHtml reads. Name and
        /// division go in unescaped, so they must not contain quotes or backslashes. Wins and
        /// losses are JSON numbers, which Encode casts to strings such as "101".
        /// </summary>
        private static string Team(string name, string division, int wins, int losses, string pct, string gamesBack)
        {
            return "{\"team\":{\"name\":\"" + name + "\",\"division\":{\"name\":\"" + division + "\"}},\"wins\":" + wins +
                ",\"losses\":" + losses + ",\"winningPercentage\":\"" + pct + "\",\"gamesBack\":\"" + gamesBack + "\"}";
        }

        /// <summary>
        /// StandingsUrl is a static field, so the address set here stays in force for every later
        /// call in the process.
        /// </summary>
        private static string GetStandingsHtml(LocalServer server, string fileName)
        {
            MLB.StandingsUrl = string.Format("http://127.0.0.1:{0}/{1}", server.Port, fileName);
            return MLB.GetStandingsHtml();
        }

        [Fact]
        public void GivesEachDivisionWithItsTeamsInOrder()
        {
            using (var server = new LocalServer("python3", httpServerArguments)) {
                // There are two records, one per division, each holding two teams; the ampersand
                // in the last name checks HTML encoding.
                File.WriteAllText(Path.Combine(server.Folder, "standings.json"), "{\"records\":[" +
                    "{\"teamRecords\":[" + Team("Baltimore Orioles", "American League East", 101, 61, ".623", "-") + "," +
                        Team("Tampa Bay Rays", "American League East", 99, 63, ".611", "2.0") + "]}," +
                    "{\"teamRecords\":[" + Team("Atlanta Braves", "National League East", 104, 58, ".642", "-") + "," +
                        Team("Philadelphia Phillies & Co", "National League East", 90, 72, ".556", "14.0") + "]}]}");

                string html = GetStandingsHtml(server, "standings.json");

                string[] inOrder = {
                    "<h2>American League East</h2>",
                    "<tr><td>Baltimore Orioles</td><td>101</td><td>61</td><td>.623</td><td>-</td></tr>",
                    "<tr><td>Tampa Bay Rays</td><td>99</td><td>63</td><td>.611</td><td>2.0</td></tr>",
                    "<h2>National League East</h2>",
                    "<tr><td>Atlanta Braves</td><td>104</td><td>58</td><td>.642</td><td>-</td></tr>",
                    "<tr><td>Philadelphia Phillies &amp; Co</td><td>90</td><td>72</td><td>.556</td><td>14.0</td></tr>" };
                // Each search starts where the previous part was found. If a part appears only
                // before its predecessor, IndexOf gives -1 and the assert fails, so the test
                // proves order as well as presence.
                int at = 0;
                foreach (string part in inOrder) {
                    at = html.IndexOf(part, at);
                    Assert.True(at >= 0, part + " is missing or out of order in " + html);
                }
            }
        }

        [Fact]
        public void NoRecordsGiveEmptyStringAndMissingAddressThrows()
        {
            using (var server = new LocalServer("python3", httpServerArguments)) {
                File.WriteAllText(Path.Combine(server.Folder, "empty.json"), "{\"records\":[]}");

                // An empty records array adds no division, so the method returns string.Empty.
                Assert.Equal(string.Empty, GetStandingsHtml(server, "empty.json"));
                // http.server answers 404 for a file that does not exist, and DownloadString turns
                // that into a WebException.
                Assert.Throws<WebException>(() => GetStandingsHtml(server, "missing.json"));
            }
        }
    }
}
