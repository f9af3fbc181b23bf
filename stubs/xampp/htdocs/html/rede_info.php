<?php
// Stand-in for the web system's network page: prints the marker text that the launcher's network search looks for.
echo 'Sylavel SGF';
