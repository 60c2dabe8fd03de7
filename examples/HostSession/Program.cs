// Plays the host's part for one short session with the add-in, through the host stand-in only.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.LightboxDB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace HostSession
{
    class Program
    {
        static string Ids(ISet<ElementId> ids) => ids.Any() ? string.Join(", ", ids) : "none";

        static void Main()
        {
            // 1. Start the add-in with the cloud links debug mode on.
            Application.DebugModes.Add("LinkCloudSvf");
            var app = new ControlledApplication();
            var main = new Main();
            Console.WriteLine("1. OnStartup: " + main.OnStartup(app));

            // 2. A project with one wall and one analytical member.
            var doc = new Document { PathName = "Tower.rvt" };
            Element wall = doc.AddElement(new Element(BuiltInCategory.OST_Walls));
            Element member = doc.AddElement(new Element(BuiltInCategory.OST_AnalyticalMembers));
            app.RaiseDocumentOpened(doc);
            Console.WriteLine("2. Opened " + doc.PathName + ": wall " + wall.Id + ", analytical member " + member.Id);

            // 3. Associate them through the callback the add-in registered.
            ILightboxClientCallback callback = Autodesk.Revit.DB.LightboxClientManager.GetInstance().ClientCallback;
            bool added = callback.AddAssociationBetweenLocalElements(doc, member.Id, wall.Id);
            Console.WriteLine("3. Associated: " + added + "; counterparts of member: " + Ids(callback.GetLocalCounterpartIdsForLocalElement(doc, member.Id))
                + "; counterparts of wall: " + Ids(callback.GetLocalCounterpartIdsForLocalElement(doc, wall.Id)));

            // 4. Delete the wall in a transaction.
            using (var t = new Transaction(doc, "Delete wall"))
            {
                t.Start();
                doc.Delete(wall.Id);
                t.Commit();
            }
            Console.WriteLine("4. Wall deleted; counterparts of member: " + Ids(callback.GetLocalCounterpartIdsForLocalElement(doc, member.Id)));

            // 5. Close the document and shut the add-in down.
            app.RaiseDocumentClosing(doc);
            Console.WriteLine("5. Closed; OnShutdown: " + main.OnShutdown(app));
        }
    }
}
