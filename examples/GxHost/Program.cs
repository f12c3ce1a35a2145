// The host's part, and no more: loads a parameter file into the stand-in host and calls one entry.
using System;
using GeoEngine.Core.GXNet;
using Ixritra.GravityAndMagneticsModeling.Blakely;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: GxHost gbox|mbox|gboxgrids PARAMETERS.ini");
    return 2;
}
try
{
    CSYS.LoadParameters(args[1]);
    switch (args[0])
    {
        case "gbox": BlakelyGX.GBox(); break;
        case "mbox": BlakelyGX.MBox(); break;
        case "gboxgrids": BlakelyGX.GBoxForGrids(); break;
        default: Console.Error.WriteLine("unknown entry: " + args[0]); return 2;
    }
}
catch (CERROR err)
{
    Console.Error.WriteLine(err.Message);
    return 1;
}
return 0;
