# Stand-in for the client script that this installer packs. The client is not part of this source;
# this file only lets the installer embed and extract a script named KKInternal.ps1.
