/*
 * Echoes each command-line argument, then chooses an InstallIIS overload by argument count, with
 * debug taken from an optional fourth argument.
 */
namespace WebDeploymentCmd
{
    using System;
    using System.Linq;

    internal class Program
    {
        private static void Main(string[] args)
        {
            var deploy = new WebDeployment.Deploy();

            foreach (var a in args)
            {
                Console.WriteLine(a);
            }

            bool debugFlag = false;

            switch (args.Count())
            {
                case 4:
                    // Any nonzero integer turns debug on, so "0" gives false and "2" gives true; a
                    // non-integer makes int.Parse throw.
                    debugFlag = !(int.Parse(args[3]) == 0);

                    deploy.InstallIIS(args[0], args[1], args[2], debugFlag);
                    break;
                case 3:
                    debugFlag = false;

                    deploy.InstallIIS(args[0], args[1], args[2], debugFlag);
                    break;
                case 2:
                    debugFlag = false;

                    deploy.InstallIIS(args[0], args[1], debugFlag);
                    break;
                // One argument, none, or more than four all reach the parameterless overload.
                default:
                    {
                        deploy.InstallIIS();
                        break;
                    }
            }
        }
    }
}
