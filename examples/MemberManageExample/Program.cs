/*
 * Exercises the member business layer end to end in one run. It adds four members, tries a
 * duplicate, lists them, updates one row and a batch, shows a batch being rolled back, deletes,
 * and lists the states. Later steps reuse rows read back from the listing, so the steps must run
 * in this order against the database named in App.config.
 */
using System;
using System.Collections.Generic;
using MemberManage.BLL;
using MemberManage.Model;

namespace MemberManageExample
{
    /// <summary>
    /// Runs each member-management job once through the business layer against the database in
    /// App.config and prints what comes back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            MemberInfoManager members = new MemberInfoManager();
            MemberStateManager states = new MemberStateManager();
            // A time-of-day suffix such as "140509" for 14:05:09 keeps this run's user names apart
            // from the names of earlier runs.
            string run = DateTime.Now.ToString("HHmmss");
            string msg;

            Console.WriteLine("add members");
            foreach (string name in new[] { "carol", "alice", "bob", "dave" })
            {
                bool added = members.AddMember(NewMember(name + run), out msg);
                Console.WriteLine("  AddMember({0}{1}): {2} {3}", name, run, added, msg);
            }
            // The same name a second time is refused with a message and is not inserted.
            bool again = members.AddMember(NewMember("alice" + run), out msg);
            Console.WriteLine("  AddMember(alice{0}) again: {1} {2}", run, again, msg);

            Console.WriteLine("list and count");
            Console.WriteLine("  dataCount: {0}", members.dataCount);
            Print("SelectByPage(0, 3, \"UserName\")", members.SelectByPage(0, 3, "UserName"));
            // Passing dataCount as the count fetches every row, and an empty order gives them in
            // Id order.
            List<MemberInfo> all = members.SelectByPage(0, members.dataCount, "");
            Print("SelectByPage(0, dataCount, \"\")", all);

            Console.WriteLine("update one and a batch");
            // Relies on the four members just added being the last four rows by Id, so these pick
            // carol, alice and bob.
            MemberInfo first = all[all.Count - 4], second = all[all.Count - 3], third = all[all.Count - 2];
            first.Email = "new-" + first.Email;
            first.StateId = 2;
            Console.WriteLine("  UpdateMember({0}): {1}", first.Id, members.UpdateMember(first));
            // The arrays are read by position: row i sets the state, name, password and email at
            // index i on member ids[i].
            Console.WriteLine("  UpdateMembers({0}, {1}): {2}", second.Id, third.Id, members.UpdateMembers(
                new[] { 2, 1 }, new[] { second.UserName + "-x", third.UserName + "-y" },
                new[] { "pw2", "pw3" }, new[] { "second@example.com", "third@example.com" }, new[] { second.Id, third.Id }));
            try
            {
                // The null name in the second row makes the batch throw after the first row was
                // written, and the first row's change is undone as well.
                members.UpdateMembers(new[] { 1, 1 }, new[] { "renamed" + run, null },
                    new[] { "pw", "pw" }, new[] { "a@example.com", "b@example.com" }, new[] { second.Id, third.Id });
            }
            catch (ApplicationException e)
            {
                Console.WriteLine("  UpdateMembers with a NULL name in its second row: rolled back ({0})", e.Message);
            }
            // Offset dataCount - 4 with count 4 shows the last four rows by Id.
            Print("after the updates", members.SelectByPage(members.dataCount - 4, 4, "Id"));

            Console.WriteLine("delete one and several");
            Console.WriteLine("  DelMember({0}): {1}", first.Id, members.DelMember(first.Id));
            // Deleting an id that is already gone reports false.
            Console.WriteLine("  DelMember({0}) again: {1}", first.Id, members.DelMember(first.Id));
            Console.WriteLine("  DelMembers({0}, {1}): {2}", second.Id, third.Id, members.DelMembers(new[] { second.Id, third.Id }));
            Console.WriteLine("  dataCount: {0}", members.dataCount);

            Console.WriteLine("member states");
            foreach (MemberState state in states.SelectAll())
                Console.WriteLine("  {0} {1}", state.Id, state.StateName);
        }

        private static MemberInfo NewMember(string name)
        {
            return new MemberInfo
            {
                UserName = name, Password = "pw-" + name, Email = name + "@example.com", RealityName = name,
                Gender = 1, Phone = "13800000000", Address = "1 Example Road", PostNumber = "100000",
                CertificateType = "ID", CertificateNumber = "110101199001010000", Province = "Beijing",
                City = "Beijing", IsSubscription = 1, Remark = ""
            };
        }

        private static void Print(string title, List<MemberInfo> list)
        {
            Console.WriteLine("  {0}:", title);
            foreach (MemberInfo m in list)
                Console.WriteLine("    {0,4} {1,-16} {2,-28} {3} {4}", m.Id, m.UserName, m.Email, m.StateId, m.StateName);
        }
    }
}
