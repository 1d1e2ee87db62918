// The start: does the scene's part that Unity would, one GameObject holding the server's components,
// then the player loop until Ctrl+C or SIGTERM. Its data (.mdl files, PlayerPrefs) stays in the working folder.
// Its one argument, if given, is the address of the IP lookup service (see stubs/IpLookup).
using UnityEngine;

if (args.Length > 0)
    Server.IpLookupAddress = args[0];

var scene = new GameObject();
scene.AddComponent<UsersDatabase>();
scene.AddComponent<LeaderboardsDatabase>();
scene.AddComponent<FeedbacksDatabase>();
scene.AddComponent<TimeBehaviour>();
scene.AddComponent<TargetFPS>();
scene.AddComponent<Server>();
PlayerLoop.Run();
