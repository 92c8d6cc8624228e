/*
 * Pairs a version string with a list of challenge records, both set at construction.
 */
using System.Collections.Generic;

class QuestDataContainer
{
    public string version;
    public List<ChallengeData> challenges;

    public QuestDataContainer(string version, List<ChallengeData> challenges)
    {
        this.version = version;
        this.challenges = challenges;
    }
}
