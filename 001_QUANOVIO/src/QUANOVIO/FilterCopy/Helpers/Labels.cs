namespace QUANOVIO.FilterCopy.Helpers
{
    /// <summary>
    /// Stands in for the program's hidden text table: each value is its own key.
    /// </summary>
    public static class Labels
    {
        public static class Const
        {
            public const string Double_Format = "Double_Format";
            public const string Evaluator_FilterNumericEquals = "Evaluator_FilterNumericEquals";
            public const string Evaluator_FilterNumericGreater = "Evaluator_FilterNumericGreater";
            public const string Evaluator_FilterNumericGreaterOrEqual = "Evaluator_FilterNumericGreaterOrEqual";
            public const string Evaluator_FilterNumericLess = "Evaluator_FilterNumericLess";
            public const string Evaluator_FilterNumericLessOrEqual = "Evaluator_FilterNumericLessOrEqual";
            public const string Evaluator_FilterStringBeginsWith = "Evaluator_FilterStringBeginsWith";
            public const string Evaluator_FilterStringContains = "Evaluator_FilterStringContains";
            public const string Evaluator_FilterStringEndsWith = "Evaluator_FilterStringEndsWith";
            public const string Evaluator_FilterStringEquals = "Evaluator_FilterStringEquals";
            public const string Evaluator_FilterStringGreater = "Evaluator_FilterStringGreater";
            public const string Evaluator_FilterStringGreaterOrEqual = "Evaluator_FilterStringGreaterOrEqual";
            public const string Evaluator_FilterStringLess = "Evaluator_FilterStringLess";
            public const string Evaluator_FilterStringLessOrEqual = "Evaluator_FilterStringLessOrEqual";
            public const string FilterOr = "FilterOr";
            public const string FilterParameter = "FilterParameter";
            public const string FilterRoot = "FilterRoot";
            public const string Inverse = "Inverse";
            public const string MissingParam = "MissingParam";
            public const string RuleType_Double = "RuleType_Double";
            public const string RuleType_ElementId = "RuleType_ElementId";
            public const string RuleType_HasNoValue = "RuleType_HasNoValue";
            public const string RuleType_HasValue = "RuleType_HasValue";
            public const string RuleType_Integer = "RuleType_Integer";
            public const string RuleType_SharedParameterApplicable = "RuleType_SharedParameterApplicable";
            public const string RuleType_String = "RuleType_String";
        }
    }
}
