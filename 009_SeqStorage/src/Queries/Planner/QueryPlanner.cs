/*
 * Turns a parsed query, plus an optional extra filter, into an executable plan or a list of
 * user-facing error messages. Plan turns filter compilation exceptions into errors. PlanImpl sends
 * non-stream queries, and stream queries with no grouping or aggregate, to PlanSimpleQuery, which
 * builds a scalar or projection plan. Other queries have their groupings, aggregate columns,
 * having and ordering validated before an aggregation, time-slicing or timeseries plan is built.
 * Most checks add to a shared error list so several problems are reported together, but some
 * return at once; having and order by are compiled against the labels of grouping and aggregate
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Seq.Storage.Filters;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Filters.RangeConstraints;
using Seq.Storage.Queries.Analysis;
using Seq.Storage.Queries.Compilation;
using Seq.Storage.Queries.Parser;
using Seq.Storage.Queries.Tokenization;
using Superpower;

namespace Seq.Storage.Queries.Planner
{
	static class QueryPlanner
	{
		/// <summary>
		/// Row limit used when the query has no limit clause; the RowLimit built from it then
		/// records that the limit was defaulted.
		/// </summary>
		const ulong DefaultRowLimit = 1024;
		
		/// <summary>
		/// On failure plan is null and errors is set; on success errors is null. A
		/// SeqFilterCompilationException thrown anywhere in planning becomes a single error
		/// message.
		/// </summary>
		public static bool Plan(Query query, FilterExpression filter, out QueryPlan plan, out string[] errors)
		{
			try
			{
				return PlanImpl(query, filter, out plan, out errors);
			}
			catch(SeqFilterCompilationException ex)
			{
				errors = new[] { ex.Message };
				plan = null;
				return false;
			}
		}

		private static bool IsStarColumn(Column column)
		{
			var wildcard = column.Value.Expression as FilterWildcardExpression;
			return wildcard != null && wildcard.Wildcard == FilterWildcard.All;
		}

		/// <summary>
		/// Replaces a `*` column with five fixed projections parsed from query text (timestamp,
		/// level, event type, message, exception); any other column passes through unchanged. Being
		/// an iterator, it parses again on each enumeration.
		/// </summary>
		private static IEnumerable<Column> ExpandIfStarColumn(Column column)
		{
			if (!IsStarColumn(column))
			{
				yield return column;
				yield break;
			}

			var tokenizer = new SqlTokenizer();
			yield return QueryParser.Projection.Parse(tokenizer.Tokenize("ToIsoString(@Timestamp) as Timestamp"));
			yield return QueryParser.Projection.Parse(tokenizer.Tokenize("@Level as Level"));
			yield return QueryParser.Projection.Parse(tokenizer.Tokenize("ToHexString(@EventType) as EventType"));
			yield return QueryParser.Projection.Parse(tokenizer.Tokenize("@Message as Message"));
			yield return QueryParser.Projection.Parse(tokenizer.Tokenize("@Exception as Exception"));
		}

		/// <summary>
		/// Only a non-built-in property named time, matched case-insensitively, counts; a built-in
		/// property of that name is an ordinary value ordering.
		/// </summary>
		static bool IsTimeOrdering(Ordering ordering)
		{
			var property = ordering.Value.Expression as FilterPropertyExpression;
			return property != null && property.PropertyName.ToLowerInvariant() == "time" && !property.IsBuiltIn;
		}

		static bool PlanImpl(Query query, FilterExpression filter, out QueryPlan plan, out string[] errors)
		{
			if (query == null) throw new ArgumentNullException(nameof(query));

			// Scalar queries skip the where and filter handling, so PlanSimpleQuery receives no
			// where plan.
			if (!query.FromStream)
				return PlanSimpleQuery(query, out plan, out errors);

			if (query.Where != null && StandaloneStringPredicateDetector.Check(query.Where.Predicate).Any())
			{
				errors = new[]
				{
					"Text expressions are not valid predicates in SQL queries; instead, use `contains(@Message, ...)` and `contains(@Exception, ...)`.",
				};

				plan = null;
				return false;
			}

			FilterPlan where = null;

			if (query.Where != null || filter != null)
			{
				// If only one of the where predicate and the supplied filter exists it is used
				// alone; if both exist they are joined with an And call.
				var expression = (query.Where == null | filter == null) ?
					(filter ?? query.Where.Predicate) :
					new FilterCallExpression("And", query.Where.Predicate, filter);

				where = FilterPlanner.Plan(expression);
			}
			

			// With no group by and no aggregate in any column, the query is a plain projection
			// over the stream, filtered by the combined where.
			if (query.GroupBy == null && query.Select.Columns.All(p => !IsAggregateOperator(p.Value.Expression)))
				return PlanSimpleQuery(query, out plan, out errors, where);

			if (query.Select.Columns.Any(IsStarColumn))
			{
				plan = null;
				errors = new[]
				{
					"The `*` column cannot appear in queries that contain aggregate operators or groupings.",
				};
				return false;
			}

			if (query.Having != null && query.GroupBy == null)
			{
				plan = null;
				errors = new[]
				{
					"A `having` clause can only be used with `group by`; did you mean to use `where`?",
				};
				return false;
			}

			// Aggregates without group by get an empty grouping list, producing one overall
			// aggregation.
			var groupings = query.GroupBy?.Groupings ?? new Grouping[0];

			var timeGroupings = groupings.OfType<TimeGrouping>().ToArray();
			// Every grouping must be either a TimeGrouping or an ExpressionGrouping, since Cast
			// throws on any other type.
			var expressionGroupings = groupings.Except(timeGroupings).Cast<ExpressionGrouping>().ToArray();

			if (timeGroupings.Length > 1)
			{
				plan = null;
				errors = new []
				{
					"Only one `time()` grouping may be specified.",
				};
				return false;
			}

			var timeGrouping = timeGroupings.SingleOrDefault();
			bool isTimeseriesQuery = false;

			// time() first (or absent) gives a time-sliced plan; time() last among two or more
			// groupings makes a timeseries query; elsewhere it is rejected. E.g. `group by
			// time(1m), @Level` slices by time, while `group by @Level, time(1m)` is a timeseries.
			if (timeGrouping != null && timeGrouping != groupings.First())
			{
				if (timeGrouping == groupings.Last())
				{
					isTimeseriesQuery = true;
				}
				else
				{
					plan = null;
					errors = new[]
					{
						"The `time()` dimension must be in the first or last grouping position."
					};
					return false;
				}
			}

			// Each expression grouping keeps its source expression, a compiled accessor, and a
			// label that is the property name for plain property groupings and null otherwise.
			var groupingInstructions = expressionGroupings.Select(g =>
				new GroupingInstruction(g.Value.Expression, ExpressionFragmentCompiler.CompileAndLift(g.Value.Expression), TryGetPropertyName(g.Value.Expression)))
				.ToArray();

			var errorList = new List<string>();

			if (isTimeseriesQuery && query.Having != null)
			{
				errorList.Add("In timeseries queries, `having` can only appear if `time()` is in the first grouping position.");
			}

			var aggregateColumns = new List<AggregatedColumn>();

			foreach (var column in query.Select.Columns)
			{
				var value = column.Value;
				// The rewritten form is what gets checked and decomposed, while the column's
				// description below keeps the text of the original expression.
				var normalized = CountAllAggregateRewriter.Rewrite(value.Expression);
				
				if (!IsAggregateOperator(normalized))
				{
					errorList.Add(string.Format("The expression `{0}` is not an aggregate operation. Only aggregates (min, max...) can be selected from queries with groupings.", value.Expression));
				}
				else
				{
					string operatorName;
					FilterExpression expression;
					object[] parameters;
					FilterExpression modification;
					string error;

					if (!GetAggregateOperator(normalized, out operatorName, out expression, out parameters, out modification, out error))
					{
						errorList.Add(error);
					}
					else
					{
						// When the aggregate sits inside a larger expression, the compiled
						// modification post-processes its result; otherwise the identity
						// NoModification is used and the flag is false.
						aggregateColumns.Add(new AggregatedColumn(
							operatorName, parameters,
							expression, ExpressionFragmentCompiler.CompileAndLift(expression),
							modification != null ? ExpressionFragmentCompiler.CompilePureUnaryExpression(modification) : NoModification, modification != null,
							column.Label, value.Expression.ToString()));
					}
				}
			}

			// Operators listed in SqlLanguage.Standalone must be the only aggregate column; with
			// others present, each such use gets its own error.
			var usedExclusiveAggregateOperators = aggregateColumns.Select(c => c.AggregationName).Where(SqlLanguage.Standalone.Contains);

			if (usedExclusiveAggregateOperators.Any() && aggregateColumns.Count != 1)
			{
				foreach (var aggregateOperator in usedExclusiveAggregateOperators)
				{
					errorList.Add($"The `{aggregateOperator}` operator cannot appear with any other aggregate.");
				}
			}

			// The names having and order by may refer to: grouping labels first, then aggregate
			// column labels; unlabelled entries contribute null.
			var availableColumns = groupingInstructions.Select(g => g.Label).Concat(aggregateColumns.Select(c => c.Label)).ToArray();

			CompiledPureExpression having = null;
			if (query.Having != null)
			{
				TryCompileResultTransformationExpression(availableColumns, query.Having.Predicate, out having, errorList, "having");
			}

			OrderingInstruction[] ordering = null;
			bool orderDescending = false;
			if (query.OrderBy != null)
			{
				// Counts time orderings so that repeats can be reported.
				var timeOrderingCount = query.OrderBy.Orderings.Count(IsTimeOrdering);
				if (timeOrderingCount > 1)
					errorList.Add("The `time` ordering can only be specified once.");

				var timeOrdering = query.OrderBy.Orderings.FirstOrDefault(IsTimeOrdering);
				if (timeOrdering != null)
				{
					if (timeOrdering != query.OrderBy.Orderings[0])
						errorList.Add("When specified, the `time` orderings must be the first ordering.");

					if (timeGrouping == null)
						errorList.Add("The `time` ordering can only be applied to queries that group by `time()`.");

					// Only the time ordering's direction is kept; the flag is passed on to the
					// time-based plans.
					orderDescending = timeOrdering.Direction == OrderingDirection.Descending;
				}

				var valueOrderings = query.OrderBy.Orderings.Where(o => !IsTimeOrdering(o)).ToArray();
				if (valueOrderings.Any())
					ordering = CompileOrderingInstructions(availableColumns, query.OrderBy.Orderings, errorList);
			}

			if (errorList.Count != 0)
			{
				plan = null;
				errors = errorList.ToArray();
				return false;
			}

			// The second argument is true exactly when the limit was defaulted.
			var rowLimit = new RowLimit(query.Limit?.Limit ?? DefaultRowLimit, query.Limit == null);

			if (timeGrouping != null)
			{
				// Sub-millisecond units are rejected, as are zero or negative interval counts.
				if (timeGrouping.Interval.Unit == TimeUnit.Nanosecond || timeGrouping.Interval.Unit == TimeUnit.Microsecond)
				{
					plan = null;
					errors = new[]
					{
						"Time intervals are limited to millisecond precision.",
					};
					return false;
				}

				if (timeGrouping.Interval.Count <= 0)
				{
					plan = null;
					errors = new[]
					{
						"Time intervals must be non-zero.",
					};
					return false;
				}

				var interval = timeGrouping.Interval.ToTimeSpan();
				// The inner aggregation gets no row limit; time-based plans carry the limit on the
				// outer plan instead.
				var aggregation = new AggregationPlan(aggregateColumns.ToArray(), groupingInstructions, where, null, having, ordering);
				// May be null, in which case the plan gets no cache key.
				var key = TryMakeTemporalResultCacheKey(query, aggregation, interval);

				if (isTimeseriesQuery)
					plan = new TimeseriesPlan(interval, aggregation, orderDescending, rowLimit, query.ForRefresh, key);
				else
					plan = new TimeSlicingPlan(interval, aggregation, orderDescending, rowLimit, query.ForRefresh, key);
			}
			else
			{
				plan = new AggregationPlan(aggregateColumns.ToArray(), groupingInstructions, where, rowLimit, having, ordering);
			}
			
			errors = null;
			return true;
		}

		/// <summary>
		/// Compiles a having or order by expression that may refer only to result column labels. An
		/// aggregate call inside it is rejected and returns false. An unknown reference adds one
		/// error per occurrence, yet compilation still proceeds and returns true, so callers must
		/// check the shared error list before using the result.
		/// </summary>
		static bool TryCompileResultTransformationExpression(string[] columns, FilterExpression expression, out CompiledPureExpression compiled, List<string> errorResult, string clause)
		{
			if (expression == null) throw new ArgumentNullException(nameof(expression));
			if (errorResult == null) throw new ArgumentNullException(nameof(errorResult));

			var call = AggregateOperationFinder.Find(expression);
			if (call != null)
			{
				errorResult.Add($"The aggregate operation `{call}` cannot appear directly in a `{clause}` clause; instead, give the column a label using `as` and refer to the label here.");
				compiled = null;
				return false;
			}

			var actualAliases = new HashSet<string>(columns);

			foreach (var referencedColumn in PropertyExpressionFinder.Find(expression))
			{
				if (!actualAliases.Contains(referencedColumn.ToString()))
					errorResult.Add($"The `{clause}` clause can only refer to projected column aliases.");
			}

			var bound = AliasExpressionBinder.Bind(expression, actualAliases);
			compiled = ExpressionFragmentCompiler.CompilePureExpression(bound);
			return true;
		}

		/// <summary>
		/// Handles scalar queries (no from stream) and stream projections without aggregation. For
		/// stream queries, where is the already planned combined filter. Errors found in the first
		/// pass return before any column is compiled.
		/// </summary>
		static bool PlanSimpleQuery(Query query, out QueryPlan plan, out string[] errors, FilterPlan where = null)
		{
			var errorResult = new List<string>();

			if (query.FromStream)
			{
				if (query.OrderBy != null && query.OrderBy.Orderings.Any(IsTimeOrdering))
					errorResult.Add("The `time` ordering can only be applied to queries that group by `time()`.");
			}
			else
			{
				if (query.Where != null || query.GroupBy != null)
					errorResult.Add("Filters and groupings can only appear in queries from the event stream (hint, use `from stream`).");

				if (query.Select.Columns.Any(IsStarColumn))
					errorResult.Add("The `*` column can only be used in queries from the event stream (hint, use `from stream`).");

				if (query.Limit != null)
					errorResult.Add("Limits cannot be applied to scalar queries.");

				if (query.OrderBy != null)
					errorResult.Add("Orderings cannot be applied to scalar queries.");
			}

			if (query.Having != null)
			{
				errorResult.Add("A `having` clause can only be used with `group by` (hint, use `from stream`)");
			}

			if (errorResult.Count != 0)
			{
				plan = null;
				errors = errorResult.ToArray();
				return false;
			}

			var columns = new List<ProjectedColumn>();

			// Star columns are expanded first, so a `*` becomes five projected columns at its
			// position.
			foreach (var column in query.Select.Columns.SelectMany(ExpandIfStarColumn).ToArray())
			{
				var value = column.Value;
				if (IsAggregateOperator(value.Expression))
				{
					errorResult.Add($"The expression `{column}` can only appear in a non-scalar query (hint: specify `from stream`).");
					continue;
				}

				// An explicit label wins; otherwise a plain property uses its name, and any other
				// expression stays unlabelled (null).
				var label = column.Label ?? TryGetPropertyName(value.Expression);
				var compiled = ExpressionFragmentCompiler.CompileAndLift(value.Expression);

				columns.Add(new ProjectedColumn(value.Expression, compiled, label));
			}

			OrderingInstruction[] ordering = null;
			if (query.OrderBy != null)
			{
				// Orderings may refer only to the labels of the projected columns.
				ordering = CompileOrderingInstructions(columns.Select(c => c.Label).ToArray(), query.OrderBy.Orderings, errorResult);
			}

			if (errorResult.Count != 0)
			{
				plan = null;
				errors = errorResult.ToArray();
				return false;
			}

			errors = null;

			if (query.FromStream)
			{
				var limit = new RowLimit(query.Limit?.Limit ?? DefaultRowLimit, query.Limit == null);
				plan = new SimpleProjectionPlan(columns.ToArray(), limit, where, ordering);
			}
			else
			{
				// PlanImpl never supplies a where plan for non-stream queries.
				Debug.Assert(where == null);
				plan = new ScalarPlan(columns.ToArray());
			}

			return true;
		}

		/// <summary>
		/// Time orderings are skipped. An ordering that fails to compile is left out of the result,
		/// but its error is recorded in errorResult.
		/// </summary>
		static OrderingInstruction[] CompileOrderingInstructions(string[] labels, Ordering[] orderings, List<string> errorResult)
		{
			var result = new List<OrderingInstruction>();
			foreach (var ordering in orderings.Where(o => !IsTimeOrdering(o)))
			{
				CompiledPureExpression compiled;
				if (TryCompileResultTransformationExpression(labels, ordering.Value.Expression, out compiled, errorResult, "order by"))
				{
					result.Add(new OrderingInstruction(compiled, ordering.Direction == OrderingDirection.Descending));
				}
			}

			return result.ToArray();
		}

		static string TryGetPropertyName(FilterExpression expression)
		{
			var property = expression as FilterPropertyExpression;
			return property?.ToString();
		}

		static bool IsAggregateOperator(FilterExpression expression)
		{
			var found = AggregateOperationFinder.Find(expression);
			return found != null;
		}

		/// <summary>
		/// Splits an aggregate column into a lower-cased operator name, the operand to aggregate,
		/// any numeric parameter, and a modification. The modification is the surrounding
		/// expression with the aggregate replaced by ResultModificationProperty, or null when the
		/// aggregate is the whole expression. E.g. `percentile(Elapsed, 95)` gives "percentile",
		/// Elapsed and [95]; `count(distinct(X))` gives "count_distinct" with value X.
		/// </summary>
		static bool GetAggregateOperator(FilterExpression expression, out string operatorName, out FilterExpression value, out object[] aggregationParameters, out FilterExpression modification, out string error)
		{
			error = null;
			aggregationParameters = new object[0];
			var topLevel = AggregateOperationFinder.Find(expression);
			if (topLevel == null)
				throw new InvalidOperationException("GetAggregateOperator() can only be called if the expression is an aggregate.");

			// The finder returning a node other than the expression itself means the aggregate is
			// nested, for example `max(x) * 2`.
			var modified = !ReferenceEquals(topLevel, expression);

			operatorName = topLevel.OperatorName.ToLowerInvariant();

			if (SqlLanguage.NumericArgOperators.Contains(operatorName))
			{
				if (topLevel.Operands.Length != 2)
				{
					error = operatorName == "percentile" ?
						"The percentile aggregate requires two arguments, the value to measure and the percentile band." :
						"The top and bottom aggregates require two arguments, the property to select and the count.";
				}
				else
				{
					var constant = topLevel.Operands[1] as FilterConstantExpression;
					// The second operand must be a decimal constant; percentile also requires it
					// to be above zero.
					if (constant == null || !(constant.ConstantValue is decimal) || operatorName == "percentile" && (decimal)constant.ConstantValue <= 0)
					{
						error = operatorName == "percentile" ?
							"The percentile band must be a numeric constant greater than zero." :
							"The count must be a postive numeric constant.";
					}
					else
					{
						aggregationParameters = new object[] { constant.ConstantValue };
					}
				}
			}
			else if (operatorName == "names" && topLevel.Operands.Length != 0)
			{
				error = "The names aggregate does not accept arguments.";
			}
			else if (operatorName != "names" && topLevel.Operands.Length != 1)
			{
				error = $"The {operatorName} aggregate requires a single argument.";
			}

			if (error != null)
			{
				value = null;
				aggregationParameters = null;
				modification = null;
				return false;
			}

			// names takes no arguments and aggregates over the built-in Properties.
			if (operatorName == "names")
				value = new FilterPropertyExpression("Properties", true);
			else 
				value = topLevel.Operands[0];

			if (operatorName == "count")
			{
				var call = topLevel.Operands[0] as FilterCallExpression;
				if (call?.OperatorName.ToLowerInvariant() == "distinct")
				{
					// The recursion validates the inner distinct call; its operator and value are
					// then overwritten with count_distinct and the distinct operand.
					if (!GetAggregateOperator(call, out operatorName, out value, out aggregationParameters, out modification, out error))
						return false;

					operatorName = "count_distinct";
					value = call.Operands[0];
				}	
			}

			modification = modified ? FilterExpressionNodeReplacer.Replace(expression, topLevel, ExpressionFragmentCompiler.ResultModificationProperty) : null;
			return true;
		}

		/// <summary>
		/// Builds a text key from select, where (without its time range), interval, groupings,
		/// having and non-time orderings, so the same query over different time ranges gives the
		/// same key. Returns null if any of these expressions calls now(), because results would
		/// then shift over time.
		/// </summary>
		static string TryMakeTemporalResultCacheKey(Query query, AggregationPlan aggregation, TimeSpan interval)
		{
			var resultCacheKey = new StringBuilder();

			resultCacheKey.AppendLine(query.Select.ToString());

			var where = aggregation.Filter?.Expression;
			if (where != null)
			{
				FilterExpression filterWithoutTimeConstraint;
				TimeSpan? fromOffsetConstraint, toOffsetConstraint;
				DateTime? fromTimeConstraint, toTimeConstraint;
				// The range bounds are stripped so they do not become part of the key.
				if (FilterExpressionRangeConstraintExtractor.TryExtractRangeConstraint(where, out filterWithoutTimeConstraint,
					out fromOffsetConstraint, out toOffsetConstraint,
					out fromTimeConstraint, out toTimeConstraint))
				{
					where = filterWithoutTimeConstraint;
				}

				resultCacheKey.AppendLine($"where {where}");
			}

			var expressions = new[] { where }
				.Concat(query.Select.Columns.Select(c => c.Value.Expression))
				.Concat(query.GroupBy.Groupings.OfType<ExpressionGrouping>().Select(g => g.Value.Expression));

			if (query.Having != null)
				expressions = expressions.Concat(new[] { query.Having.Predicate });

			if (query.OrderBy != null)
				expressions = expressions.Concat(query.OrderBy.Orderings.Select(o => o.Value.Expression));

			if (expressions.Any(f => f != null && IsTemporallyVariant(f)))
			{
				return null;
			}

			resultCacheKey.AppendLine($"interval {interval}");

			if (aggregation.Groupings.Any())
				resultCacheKey.AppendLine($"groupings {string.Join(", ", aggregation.Groupings.Select(g => g.KeyExpression))}");

			if (query.Having != null)
				resultCacheKey.AppendLine(query.Having.ToString());

			if(query.OrderBy != null)
			{
				// When any ordering other than plain time exists, the whole order by clause, time
				// included, goes into the key.
				if(query.OrderBy.Orderings.Any(o => o.Value.Expression.ToString() != "time"))
					resultCacheKey.AppendLine(query.OrderBy.ToString());
			}

			return resultCacheKey.ToString();
		}

		static bool IsTemporallyVariant(FilterExpression expression)
		{
			return FilterExpressionNowCallSearch.ContainsNowCall(expression);
		}

		/// <summary>
		/// Identity result modification for aggregates that are not nested in a larger expression.
		/// </summary>
		static readonly CompiledPureUnaryExpression NoModification = r => r;
	}
}
