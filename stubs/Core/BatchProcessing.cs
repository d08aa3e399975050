// Stand-in for the Welririx framework's batch scheduler: the jobs it holds, their conditions, and what it asks of the
// applet that configures a task.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.BatchProcessing
{
	/// <summary>An applet that configures a task: the scheduler keeps its configuration text.</summary>
	public interface ITaskApplet
	{
		string TaskConfig { get; set; }
		string TaskConfigPageName { get; }
	}

	/// <summary>An applet whose task runs on a calendar: the scheduler asks it for the task's condition.</summary>
	public interface ICalendarBasedTaskApplet
	{
		Result GetCondition( int scheduleKey, out object condition );
	}

	/// <summary>Finds a job's condition of type T.</summary>
	public class ObjectConditionBuilder<T> where T : class
	{
		internal T Build( IEnumerable<object> conditions )
		{
			return conditions.OfType<T>().FirstOrDefault();
		}
	}

	public class JobConditions
	{
		private readonly List<object> m_conditions = new List<object>();

		public void Add( object condition )
		{
			m_conditions.Add( condition );
		}

		public T GetCondition<T>( ObjectConditionBuilder<T> builder ) where T : class
		{
			return builder.Build( m_conditions );
		}
	}

	public interface IJob
	{
		JobConditions Conditions { get; }
	}

	public class Job : IJob
	{
		private readonly JobConditions m_conditions = new JobConditions();

		public JobConditions Conditions
		{
			get { return m_conditions; }
		}
	}

	/// <summary>The condition of a task that runs a formula: the formula's handler key and its parameters.</summary>
	[Serializable]
	public class FormulaTaskCondition
	{
		public int EventKey;
		public string FirstString;
		public string SecondString;
		public string ThirdString;
		public string FourthString;
		public string FifthString;
		public int FirstInt;
		public int SecondInt;
		public int ThirdInt;
		public DateTime FirstDate;
		public DateTime SecondDate;
		public double FirstDouble;
		public double SecondDouble;
	}

	/// <summary>The scheduler's jobs: each condition a task applet gave becomes the job "job", for the task's next opening.</summary>
	public static class Scheduler
	{
		public static readonly Dictionary<string, IJob> Jobs = new Dictionary<string, IJob>();

		internal static void Remember( object condition )
		{
			if ( condition is FormulaTaskCondition )
			{
				Job job = new Job();
				job.Conditions.Add( condition );
				Jobs["job"] = job;
			}
		}
	}
}
