using Melmedex.Artemis.Contracts.Data;
using Melmedex.Artemis.Rules.Contracts.RuleResults;

namespace Melmedex.Artemis.Rules.Contracts.RuleResults
{
    /// <summary>A broken rule, with what is wrong.</summary>
    public record RuleResult(string Message);
}

namespace Melmedex.Artemis.Rules.Contracts
{
    public interface IRule
    {
        bool Accepts(object subject);
        IEnumerable<RuleResult> Check(object subject);
    }

    /// <summary>A rule on subjects of type T: check gives one message for each thing that is wrong.</summary>
    public class Rule<T>(Func<T, IEnumerable<string>> check) : IRule
    {
        public bool Accepts(object subject) => subject is T;
        public IEnumerable<RuleResult> Check(object subject) => check((T)subject).Select(message => new RuleResult(message));
    }

    public interface IAcceptorRuleFinder
    {
        IEnumerable<IRule> Find(object subject);
    }

    /// <summary>Finds, among its rules, those that accept the subject.</summary>
    public class AcceptorRuleFinder(IEnumerable<IRule> rules) : IAcceptorRuleFinder
    {
        public IEnumerable<IRule> Find(object subject) => rules.Where(rule => rule.Accepts(subject));
    }

    public interface IRuleEngine
    {
        IEnumerable<RuleResult> Run(IAcceptorRuleFinder rules, object subject);
    }

    /// <summary>Runs the rules found for a subject and gives the results of those it breaks.</summary>
    public class RuleEngine : IRuleEngine
    {
        public IEnumerable<RuleResult> Run(IAcceptorRuleFinder rules, object subject) => rules.Find(subject).SelectMany(rule => rule.Check(subject));
    }
}

namespace Melmedex.Artemis.Services.Contracts
{
    public interface IDtoValidatorCollection
    {
        bool Accept(ArtemisDto dto, out IEnumerable<RuleResult> errors);
    }
}
