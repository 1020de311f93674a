using Melmedex.Artemis.Contracts.Data;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Services.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Artemis.Services.Physics.Controllers
{
    /// <summary>
    /// Validate the data transfer objects.
    /// </summary>
    internal class DtoValidatorCollection : IDtoValidatorCollection
    {
        private IAcceptorRuleFinder _rules;
        private IRuleEngine _engine;

        /// <summary>
        /// Initializes a new instance of the <see cref="DtoValidatorCollection"/> class.
        /// </summary>
        /// <param name="rules">Rule finder.</param>
        /// <param name="ruleEngine">Running engine.</param>
        public DtoValidatorCollection(IAcceptorRuleFinder rules, IRuleEngine ruleEngine)
        {
            this._rules = rules;
            this._engine = ruleEngine;
        }
        /// <inheritdoc/>
        public bool Accept(ArtemisDto dto, out IEnumerable<RuleResult> errors)
        {
            // ToList runs the engine once and fixes the results, so the Count below and every
            // later enumeration by the caller see the same list instead of running the rules
            // again.
            errors = this._engine.Run(this._rules, dto).ToList();
            // An empty result list is the only case that accepts the object.
            return errors.Count() == 0;
        }
    }
}
