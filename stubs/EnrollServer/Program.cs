// STAND-IN for the enrollment server (SCE-Enroll-CSR.md); EnrollServerApp.cs is the whole of it.
SoftCardEmulator.EnrollServer.EnrollServerApp.Build(args).Run();
