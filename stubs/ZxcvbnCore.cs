// Stand-in for the zxcvbn-core 7 entry point `Zxcvbn.Core.EvaluatePassword`: only zxcvbn-core
// 1.1.17 is served, whose entry point is `Zxcvbn.Zxcvbn.MatchPassword`. This class hands on to it.
namespace Zxcvbn;

public static class Core
{
    public static Result EvaluatePassword(string password) => Zxcvbn.MatchPassword(password);
}
