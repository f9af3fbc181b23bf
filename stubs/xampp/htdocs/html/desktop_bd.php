<?php
// Stand-in for the web system's database-settings script, written from its callers in the launcher:
// php desktop_bd.php ACAO BASE64_JSON, one JSON line out. The connection settings live in
// ligacao_bd.json beside it; with no file, the defaults the launcher's form shows.
$ficheiro = __DIR__ . DIRECTORY_SEPARATOR . 'ligacao_bd.json';
$bd = ['servidor' => 'localhost', 'porta' => 3306, 'nome' => 'sylavel', 'utilizador' => 'root', 'senha' => ''];
if (is_file($ficheiro)) $bd = array_merge($bd, json_decode(file_get_contents($ficheiro), true) ?: []);
$acao = $argv[1] ?? '';
$dados = json_decode(base64_decode($argv[2] ?? ''), true) ?: [];

function responder(array $r) { echo json_encode($r, JSON_UNESCAPED_UNICODE), "\n"; exit; }

// Liga ao servidor e abre a base de dados; devolve null ou a mensagem de erro do servidor.
function testar(array $d)
{
    // No Windows o mysqli liga a "localhost" por TCP; aqui usaria o socket, por isso vai para 127.0.0.1.
    $servidor = $d['servidor'] === 'localhost' ? '127.0.0.1' : $d['servidor'];
    try { (new mysqli($servidor, $d['utilizador'], $d['senha'], $d['nome'], $d['porta']))->close(); return null; }
    catch (mysqli_sql_exception $e) { return $e->getMessage(); }
}

if ($acao === 'ler')
    responder(['ok' => true, 'servidor' => $bd['servidor'], 'porta' => (int)$bd['porta'], 'nome' => $bd['nome'],
        'utilizador' => $bd['utilizador'], 'tem_senha' => $bd['senha'] !== '', 'ficheiro' => $ficheiro]);
if ($acao !== 'testar' && $acao !== 'gravar') responder(['ok' => false, 'mensagem' => "Ação desconhecida: $acao"]);
$novo = ['servidor' => (string)($dados['servidor'] ?? ''), 'porta' => (int)($dados['porta'] ?? 3306), 'nome' => (string)($dados['nome'] ?? ''),
    'utilizador' => (string)($dados['utilizador'] ?? ''), 'senha' => (string)($dados['senha'] ?? '')];
// Uma senha vazia mantém a gravada.
if ($novo['senha'] === '') $novo['senha'] = $bd['senha'];
$erro = testar($novo);
if ($erro !== null) responder(['ok' => false, 'mensagem' => "Não foi possível ligar à base de dados: $erro"]);
if ($acao === 'testar') responder(['ok' => true, 'mensagem' => 'Ligação à base de dados bem sucedida.']);
file_put_contents($ficheiro, json_encode($novo));
responder(['ok' => true, 'mensagem' => 'Ligação testada e gravada em ' . $ficheiro . '.']);
