/*
 * Holds scheduled installer tasks grouped by category name and runs them as one ordered list.
 * GetCategory creates a category the first time it is asked for. Execute queues the priority
 * categories first (Files, then Directories, by default). It then queues every other category in
 * dictionary order, sorting each category's tasks before appending them, and reports each task to
 * the callback as it runs.
 */
using System;
using System.Collections.Generic;

using DaldeVia.Data.Collections;
using DaldeVia.Deployment.Sequencers;

namespace DaldeVia.Deployment.Installers.Shedulers
{
    public class SheduledInstallerSequenceManager : Dictionary<NotCaseSensitiveString , List<SheduledInstallerTask>>
    {
        public SheduledInstallerSequenceManager()
        {
            InitializeDefaultPriorities();
        }


        /// <summary>
        /// The order of this list is the execution order of the priority categories. Subclasses can
        /// change it by overriding InitializeDefaultPriorities, which runs from the constructor.
        /// </summary>
        List<NotCaseSensitiveString> primaryPriorityCategories = new List<NotCaseSensitiveString>();
        protected virtual void InitializeDefaultPriorities()
        {
            PrimaryPriorityCategories.Add("Files");
            PrimaryPriorityCategories.Add("Directories");
        }

        protected virtual List<NotCaseSensitiveString> PrimaryPriorityCategories
        {
            get { return primaryPriorityCategories; }
        }

        public virtual List<SheduledInstallerTask> CreateSheduleCategory(NotCaseSensitiveString Category)
        {
            List<SheduledInstallerTask> result = new List<SheduledInstallerTask>();
            // Replaces any existing list stored under that category.
            this[Category] = result;
            return result;
        }

        public virtual List<SheduledInstallerTask> GetCategory(NotCaseSensitiveString Category)
        {
            if (!ContainsKey(Category))
                return CreateSheduleCategory(Category);

            return this[Category];
        }

        public virtual void Execute(ISequencerCallBack callBack)
        {
            List<SheduledInstallerTask> list = new List<SheduledInstallerTask>();
            // Records the priority categories so the second pass does not queue them again.
            List<NotCaseSensitiveString> treated_categories = new List<NotCaseSensitiveString>();

            foreach (NotCaseSensitiveString key in PrimaryPriorityCategories)
            {
                treated_categories.Add(key);
                if (ContainsKey(key))
                {
                    AddSheduledTask(list, key);
                }
            }

            foreach (NotCaseSensitiveString key in this.Keys)
            {
                if (!treated_categories.Contains(key))
                {
                    AddSheduledTask(list, key);
                }
            }

            int count = list.Count;
            SheduledInstallerTask task = null;
            // OnLeaveStep is called in finally, so it fires even when a task throws; the exception
            // then stops the remaining tasks.
            for (int i = 0; i < count; i++)
            {
                task = list[i];

                try
                {
                    callBack.OnEnterStep(task.TaskTitle, task.TaskDescription, i, count);
                    task.Execute();
                }
                finally
                {
                    callBack.OnLeaveStep(i, count);
                }
            }
        }

        private void AddSheduledTask(List<SheduledInstallerTask> task_list , NotCaseSensitiveString key)
        {
            List<SheduledInstallerTask> tlist = null;
            tlist = this[key];

            // Sorts the stored list in place using the tasks' own comparison, so the category
            // keeps the sorted order afterwards.
            tlist.Sort();

            task_list.AddRange(tlist.ToArray());
        }
    }
}
