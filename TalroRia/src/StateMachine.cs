/*
 * Runs a transaction as a queue of named steps, each a non-public instance method declared on
 * Transaction and found by reflection. Add puts a step name and its argument array on a blocking
 * queue; Go queues the first step, then on the calling thread takes items one by one, records the
 * name in Transaction.State.CurrentStep and invokes the method. Go returns after a step leaves
 * CurrentStep at "End", or once Dispose cancels or clears the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace TalroRia
{
    public class StateMachine : IDisposable
    {
        public class Data
        {
            public string NextStep;
            public object[] NextStepData;
        }

        private Transaction Transaction { get; set; }

        private BlockingCollection<Data> Queue { get; set; }

        private Dictionary<string, MethodInfo> Steps { get; set; }

        private CancellationTokenSource Cts { get; set; }

        public StateMachine(Transaction transaction)
        {
            Transaction = transaction;

            Queue = new BlockingCollection<Data>();

            Cts = new CancellationTokenSource();

            // Names must be unique among these methods: an overload makes Steps.Add throw
            // ArgumentException in the constructor.
            MethodInfo[] info = typeof(Transaction).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance);
            Steps = new Dictionary<string, MethodInfo>(info.Length);
            foreach (MethodInfo method in info)
                Steps.Add(method.Name, method);
        }

        public void Dispose()
        {
            CancellationTokenSource cts = Cts;
            if (Cts != null)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
                Cts = null;
            }

            if (Queue == null)
                return;

            try
            {
                Queue.Dispose();
            }
            catch { }
            Queue = null;
        }

        public void Add(string nextStep)
        {
            Add(new Data() { NextStep = nextStep, NextStepData = null });
        }

        public void Add(Data nextStepData)
        {
            if (Queue != null)
                Queue.Add(nextStepData);
        }

        public void Go(string nextStep)
        {
            Add(nextStep);

            CancellationToken ct = Cts.Token;
            Data data;
            while (true)
            {
                try
                {
                    BlockingCollection<Data> queue = Queue;
                    if (queue == null)
                        return;

                    // Blocks until a step is queued; Dispose's Cancel wakes it with
                    // OperationCanceledException.
                    data = queue.Take(ct);
                }
                catch (ArgumentNullException)
                {
                    return;
                }
                catch (OperationCanceledException) // Cts is cancelled
                {
                    return;
                }

                string step = data.NextStep;
                Transaction.State.CurrentStep = step;
                // A name not in Steps throws KeyNotFoundException; exceptions from a step arrive
                // wrapped in TargetInvocationException and end Go.
                Steps[step].Invoke(Transaction, data.NextStepData);

                if (Transaction.State.CurrentStep.Equals("End"))
                    return;
            }
        }
    }
}
