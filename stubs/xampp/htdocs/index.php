<?php // Stand-in for the web system's start page: a plain page of the system. ?>
<!doctype html>
<meta charset="utf-8">
<title>Sylavel SGF</title>
<h1>Sylavel SGF</h1>
<p>Sistema servido por <?= htmlspecialchars($_SERVER['HTTP_HOST'] ?? '') ?><?= isset($_GET['desktop']) ? ', aberto na janela do ambiente de trabalho' : '' ?>.</p>
