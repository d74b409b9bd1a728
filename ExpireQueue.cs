/*
 * Runs callbacks when timed entries expire. Add keeps the list sorted by expiry time under a lock.
 * A background thread wakes every second and, once the earliest entry's time has passed, removes
 * it and runs its action on that thread while still holding the lock. Shutdown only sets a flag,
 * so the thread stops after its current sleep.
 */
using System;
using System.Collections;
using System.Threading;

namespace Viewer
{
	/// <summary>
	/// Summary description for ExpireQueue.
	/// </summary>
	public class ExpireQueue
	{
		private ArrayList queue = new ArrayList();
		private bool kill = false;

		public ExpireQueue()
		{
			Thread t = new Thread(new ThreadStart(this.ExpireThread));
			t.Start();
		}

		public void Shutdown()
		{
			this.kill = true;
		}

		public ExpireEntry Add(HtmlNode node, int secs, ExpireAction action)
		{
			ExpireEntry e = new ExpireEntry(node, secs, action);
			lock(this.queue)
			{
				this.queue.Add(e);
				this.queue.Sort();
			}
			return e;
		}

		private void ExpireThread()
		{
			while(!this.kill)
			{
				// At most one expired entry is handled per wake-up, so several entries due
				// together run one second apart.
				Thread.Sleep(1000);
				if (0 == this.queue.Count)
					continue;
				lock(this.queue)
				{
					ExpireEntry e = this.queue[0] as ExpireEntry;
					if (e.HasExpired)
					{
						this.queue.RemoveAt(0);
						// The action runs inside the lock, so it must not wait on a thread that is
						// calling Add.
						e.action(e);
					}
				}
			}
		}
	}

	public class ExpireEntry : IComparable
	{
		public HtmlNode node;
		public int secs;
		public ExpireAction action;
		public object data;
		DateTime expire_time;

		public ExpireEntry(HtmlNode n, int s, ExpireAction a)
		{
			node = n;
			secs = s;
			action = a;
			// Expiry is fixed at construction, in local time; an entry with 0 seconds is due at
			// the next check.
			expire_time = DateTime.Now.AddSeconds(s);
		}

		public bool HasExpired
		{
			get{ return this.expire_time.CompareTo(DateTime.Now) < 0; }
		}

		public int CompareTo(object a)
		{
			// Argument should be an ExpireEntry.
			return this.expire_time.CompareTo((a as ExpireEntry).expire_time);
		}
	}
}
