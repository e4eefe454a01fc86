/*
 * Custom extension node for a C#-style for loop that stays unreduced until Rewrite lowers it to
 * standard Block, Label, Goto and IfThen nodes. Update rebuilds the node with new parts but keeps
 * the same three labels. Because the labels are kept, break and continue jumps already built into
 * the body still reach their targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
	class ForExpression : Expression
	{
		public Expression[] Declarations { get; }
		public Expression Statement { get; }
		public IEnumerable<Expression> Incrementors { get; }
		public IEnumerable<Expression> Initializers { get; }
		public Expression Condition { get; }
		public LabelTarget LoopStartLabel { get; }
		public LabelTarget BreakLabel { get; }
		public LabelTarget ContinueLabel { get; }
		public override ExpressionType NodeType => ExpressionType.Extension;
		public override Type Type { get; } = typeof(void);

		public ForExpression(
			Expression[] declarations,
			Expression condition,
			IEnumerable<Expression> initializers,
			IEnumerable<Expression> incrementors,
			Expression statement,
			LabelTarget continueLabel = null,
			LabelTarget breakLabel = null,
			LabelTarget loopStartLabel = null) {
			Declarations = declarations;
			Condition = condition;
			Initializers = initializers;
			Incrementors = incrementors;
			Statement = statement;

			// Fresh labels are made per instance when none are passed, so a body with its own
			// jumps needs the caller's labels passed in.
			ContinueLabel = continueLabel ?? Label("__continue");
			BreakLabel = breakLabel ?? Label("__break");
			LoopStartLabel = loopStartLabel ?? Label("__loopStart");
		}

		public ForExpression Update(
			Expression[] declarations,
			Expression condition,
			IEnumerable<Expression> initializers,
			IEnumerable<Expression> incrementors,
			Expression statement) {
			return new ForExpression(declarations, condition, initializers, incrementors, statement, ContinueLabel, BreakLabel, LoopStartLabel);
		}

		/// <summary>
		/// Execution order:
		/// 
		/// Declaration list
		/// Initializers
		/// Check
		///  yes: statement / incrementors / repeat from check
		///  no:  break
		/// 
		/// </summary>
		public Expression Rewrite() {
			var body = new List<Expression>();
			// if check successful
			{
				body.Add(Statement);
				// continue with incrementors
				body.Add(Label(ContinueLabel));
				body.AddRange(Incrementors);
				body.Add(Goto(LoopStartLabel));
			}

			// Build inner loop
			Expression condition = Condition ?? Constant(true);
			// Each pass is an IfThen whose body ends with a goto to LoopStartLabel; a null
			// condition becomes true, so only a break exits. With i=0, i<2 and i++, the statement
			// runs for 0 and 1, then at 2 control falls through to BreakLabel.
			var loop = IfThen(condition, Block(body));

			// First iteration
			var blockBody = new List<Expression>();
			blockBody.AddRange(Initializers);
			blockBody.Add(Label(LoopStartLabel));
			blockBody.Add(loop);
			blockBody.Add(Label(BreakLabel));

			// Declarations are plain leading block expressions, not Block variables, and run
			// before the initializers.
			return Block(Declarations.Concat(blockBody));
		}
	}
}
